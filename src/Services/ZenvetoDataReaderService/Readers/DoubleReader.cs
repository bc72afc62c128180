/*
 * Parses an element's text as double for Read<double> calls; during the service's Read the
 * invariant culture applies, so "1.5" yields 1.5 and text that is not a number yields false.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class DoubleReader : ZenvetoDataValueReaderBase<double>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            double value;
            if (double.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
