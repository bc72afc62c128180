/*
 * Reads a stage position from X, Y and Z children, each a number of micrometers, and wraps it in a
 * ZenvetoPosition that AnnotationReader and ShapeReader use for placement.
 */
using System.Xml;

using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class PositionReader : ZenvetoDataValueReaderBase<ZenvetoPosition>
    {
        public override bool TryRead(XmlNode xmlNode, IZenvetoDataReaderContext context)
        {
            ResetValue();

            double x = 0, y = 0, z = 0;

            // All three coordinates are required and read in order, and the first one missing or
            // unreadable returns false. For example, X=1.5 becomes 1.5 µm.
            if (TryRead<double>("X", xmlNode, context, out x) &&
                TryRead<double>("Y", xmlNode, context, out y) &&
                TryRead<double>("Z", xmlNode, context, out z))
            {

                // Angles are not stored in ZENVETO yet.
                Position position = new Position(Length.FromMicrometers(x), Length.FromMicrometers(y), Length.FromMicrometers(z));
                SetValue(new ZenvetoPosition(position));
                return true;
            }

            return false;
        }


    }
}
