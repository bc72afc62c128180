// Stand-in for the host framework's physical quantities (Rendario.Common.Quantities): a length in
// meters and an angle in radians.
using System;
using Rendario.Types;

namespace Rendario.Common.Quantities
{
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double GetValue(LinearUnit unit) =>
            Meters / Factor(unit);

        public static Length operator +(Length a, Length b) => new Length(a.Meters + b.Meters);
        public static Length operator -(Length a, Length b) => new Length(a.Meters - b.Meters);
        public static Length operator *(Length a, double f) => new Length(a.Meters * f);
        public static Length operator *(double f, Length a) => new Length(a.Meters * f);
        public static Length operator /(Length a, double d) => new Length(a.Meters / d);

        public Length(double value, LinearUnit unit)
        {
            Meters = value * Factor(unit);
        }

        private static double Factor(LinearUnit unit) =>
            unit == LinearUnit.Millimeters ? 1e-3 : unit == LinearUnit.Micrometers ? 1e-6 : unit == LinearUnit.Nanometers ? 1e-9 : 1.0;

        public static bool operator <(Length a, Length b) => a.Meters < b.Meters;
        public static bool operator >(Length a, Length b) => a.Meters > b.Meters;

        /// <summary>In the largest unit that keeps the value at 1 or more, e.g. "250.00 mm" for F2.</summary>
        public string ToString(string format)
        {
            foreach (var unit in new[] { LinearUnit.Meters, LinearUnit.Millimeters, LinearUnit.Micrometers })
                if (Math.Abs(GetValue(unit)) >= 1)
                    return GetValue(unit).ToString(format) + " " + Symbol(unit);
            return GetValue(LinearUnit.Nanometers).ToString(format) + " nm";
        }

        public override string ToString() => ToString("G");

        private static string Symbol(LinearUnit unit) =>
            unit == LinearUnit.Meters ? "m" : unit == LinearUnit.Millimeters ? "mm" : "\u00b5m";

        /// <summary>The number the length holds, in its unit: meters, as every length here is kept.</summary>
        public double RawValue => Meters;
    }

    public struct Angle
    {
        public Angle(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public double Degrees => Radians * 180.0 / Math.PI;

        public static Angle FromDegrees(double degrees) => new Angle(degrees * Math.PI / 180.0);

        public double GetValue(AngleUnit unit) => unit == AngleUnit.Degrees ? Degrees : Radians;

        public Angle(double value, AngleUnit unit)
        {
            Radians = unit == AngleUnit.Degrees ? value * Math.PI / 180.0 : value;
        }
    }

    public enum AngleUnit { Radians, Degrees }
}
