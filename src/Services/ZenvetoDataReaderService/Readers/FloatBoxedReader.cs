/*
 * Parses an element's text as float? for Read<float?> calls; during the service's Read the
 * invariant culture applies, so "2.5" yields 2.5 and text that is not a number yields false.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class FloatBoxedReader : ZenvetoDataValueReaderBase<float?>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            float value;
            if (float.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
