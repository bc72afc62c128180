/*
 * Parses an element's text as byte for Read<byte> calls; only whole numbers from 0 to 255 succeed,
 * so "256", "-1" or "1.5" make it return false.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ByteReader : ZenvetoDataValueReaderBase<byte>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            byte value;
            if (byte.TryParse(xmlNode.InnerText, out value))
            {
                SetValue(value);
                return true;
            }

            return false;
        }
    }
}
