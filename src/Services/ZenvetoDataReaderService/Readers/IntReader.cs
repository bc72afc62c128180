/*
 * Parses an element's text as int for Read<int> calls; whole numbers only, and values outside the
 * Int32 range such as "2147483648" make it return false.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class IntReader : ZenvetoDataValueReaderBase<int>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            int value;
            if (int.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
