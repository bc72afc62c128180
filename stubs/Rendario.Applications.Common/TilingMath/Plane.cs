// Stand-in for the host framework's tiling math plane (Rendario.Applications.Common.TilingMath.Plane):
// the plane through three points (X, Y and a height Z), and its height at any other X, Y.
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Rendario.Applications.Common.TilingMath
{
    public class Plane
    {
        private readonly double x1, y1, z1;
        private readonly double a, b, c;

        public Plane(PointLength point1, Length z1, PointLength point2, Length z2, PointLength point3, Length z3)
        {
            x1 = point1.X.Meters;
            y1 = point1.Y.Meters;
            this.z1 = z1.Meters;
            // The normal (a, b, c) is the cross product of the two edges from the first point.
            double ux = point2.X.Meters - x1, uy = point2.Y.Meters - y1, uz = z2.Meters - this.z1;
            double vx = point3.X.Meters - x1, vy = point3.Y.Meters - y1, vz = z3.Meters - this.z1;
            a = uy * vz - uz * vy;
            b = uz * vx - ux * vz;
            c = ux * vy - uy * vx;
        }

        /// <summary>a (x - x1) + b (y - y1) + c (z - z1) = 0, solved for z.</summary>
        public Length GetZ(PointLength point) =>
            new Length(z1 - (a * (point.X.Meters - x1) + b * (point.Y.Meters - y1)) / c);
    }
}
