// Stand-in for the host framework's geometry types (Rendario.Types).
using Rendario.Common.Quantities;

namespace Rendario.Types
{
    public enum LinearUnit { Meters, Millimeters, Micrometers, Nanometers }

    public struct PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
            IsNull = false;
        }

        public double X { get; }
        public double Y { get; }
        public bool IsNull { get; private set; }

        /// <summary>A point that stands for "not set".</summary>
        public static PointD NULL => new PointD { IsNull = true };
    }

    public struct PointLength
    {
        public PointLength(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }
        public Length Y { get; }

        public PointLength(double x, double y, LinearUnit unit)
        {
            X = new Length(x * MetersPer(unit));
            Y = new Length(y * MetersPer(unit));
        }

        internal static double MetersPer(LinearUnit unit) =>
            unit == LinearUnit.Millimeters ? 1e-3 : unit == LinearUnit.Micrometers ? 1e-6 : unit == LinearUnit.Nanometers ? 1e-9 : 1.0;
    }

    public struct SizeLength
    {
        public SizeLength(Length width, Length height)
        {
            Width = width;
            Height = height;
        }

        public Length Width { get; }
        public Length Height { get; }

        public SizeLength(double width, double height, LinearUnit unit)
        {
            Width = new Length(width * PointLength.MetersPer(unit));
            Height = new Length(height * PointLength.MetersPer(unit));
        }
    }

    /// <summary>An area given by its centre and size.</summary>
    public struct RectangleLength
    {
        public RectangleLength(PointLength center, Length width, Length height)
        {
            Center = center;
            Width = width;
            Height = height;
        }

        public PointLength Center { get; }
        public Length Width { get; }
        public Length Height { get; }
    }
}
