/*
 * Parses an element's text as bool for Read<bool> calls; bool.TryParse accepts "true" or "false"
 * in any letter case, and any other text, including empty text, gives false.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class BoolReader : ZenvetoDataValueReaderBase<bool>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            bool value;
            if (bool.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
