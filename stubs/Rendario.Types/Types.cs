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

        /// <summary>x and y in unit.</summary>
        public PointLength(double x, double y, LinearUnit unit) : this(new Length(x / new Length(1).GetValue(unit)), new Length(y / new Length(1).GetValue(unit)))
        {
        }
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

        /// <summary>width and height in unit.</summary>
        public SizeLength(double width, double height, LinearUnit unit) : this(new Length(width / new Length(1).GetValue(unit)), new Length(height / new Length(1).GetValue(unit)))
        {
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
