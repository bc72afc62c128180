/*
 * Reads a WPF color from A, R, G and B child elements, each read as a byte; AnnotationReader later
 * converts this color into a System.Drawing color.
 */
using System.Windows.Media;
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ColorReader : ZenvetoDataValueReaderBase<Color>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            byte a = 255;
            byte r = 0;
            byte g = 0;
            byte b = 0;

            // The out arguments overwrite the starting values, so no channel falls back to them:
            // all four children must be present and readable, or the && chain stops and false is
            // returned.
            if (TryRead<byte>("A", xmlNode, context, out a) &&
                TryRead<byte>("R", xmlNode, context, out r) &&
                TryRead<byte>("G", xmlNode, context, out g) &&
                TryRead<byte>("B", xmlNode, context, out b))
            {
                SetValue(Color.FromArgb(a, r, g, b));
                return true;
            }

            return false;
        }
    }
}
