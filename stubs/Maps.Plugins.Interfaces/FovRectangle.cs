// Stand-in for the plug-in SDK's field-of-view rectangle (Maps.Plugins.Interfaces.FovRectangle): an
// upright rectangle given by its centre and size in meters, with the stage rotation it was seen at
// (Angle) and its own rotation about its centre (RotationAngle).
using System.Linq;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    public class FovRectangle
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public Angle Angle { get; set; }
        public Angle RotationAngle { get; set; }

        /// <summary>The upright rectangle around the points (meters); for no points, an empty one at 0, 0.</summary>
        public static FovRectangle FromPointMeters(System.Windows.Point[] points)
        {
            if (points.Length == 0)
                return new FovRectangle();
            double left = points.Min(p => p.X), right = points.Max(p => p.X);
            double top = points.Min(p => p.Y), bottom = points.Max(p => p.Y);
            return new FovRectangle
            {
                X = new Length((left + right) / 2),
                Y = new Length((top + bottom) / 2),
                Width = new Length(right - left),
                Height = new Length(bottom - top)
            };
        }
    }
}
