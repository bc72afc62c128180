// Stand-in for the host framework's base value types (Rendario.Applications.Perseus.Base.Types): a
// length, an angle, a stage position and a data size, with the arithmetic their callers use.
using System;

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct Length
    {
        public enum LengthUnit { Meters, Millimeters, Micrometers, Nanometers }

        public Length(double value, LengthUnit unit)
        {
            Meters = value * Factor(unit);
        }

        public double Meters { get; }

        public static Length FromMeters(double meters) => new Length(meters, LengthUnit.Meters);

        public static Length FromMicrometers(double micrometers) => new Length(micrometers, LengthUnit.Micrometers);

        public double Micrometers => Meters / 1e-6;

        private static double Factor(LengthUnit unit) =>
            unit == LengthUnit.Millimeters ? 1e-3 : unit == LengthUnit.Micrometers ? 1e-6 : unit == LengthUnit.Nanometers ? 1e-9 : 1.0;

        public static Length operator +(Length a, Length b) => FromMeters(a.Meters + b.Meters);
        public static Length operator -(Length a, Length b) => FromMeters(a.Meters - b.Meters);
        public static Length operator *(Length a, double f) => FromMeters(a.Meters * f);
        public static Length operator /(Length a, double d) => FromMeters(a.Meters / d);
        public static Length operator *(double f, Length a) => FromMeters(a.Meters * f);
        public static bool operator <(Length a, Length b) => a.Meters < b.Meters;
        public static bool operator >(Length a, Length b) => a.Meters > b.Meters;

        public override string ToString() => Meters + " m";

        public Length(double meters) : this(meters, LengthUnit.Meters)
        {
        }

        public static bool operator ==(Length a, Length b) => a.Meters == b.Meters;
        public static bool operator !=(Length a, Length b) => a.Meters != b.Meters;
        public override bool Equals(object obj) => obj is Length other && other.Meters == Meters;
        public override int GetHashCode() => Meters.GetHashCode();
    }

    public struct Angle
    {
        public Angle(double degrees)
        {
            Degrees = degrees;
        }

        public double Degrees { get; }

        public static Angle Empty => new Angle(0);

        public static Angle operator +(Angle a, Angle b) => new Angle(a.Degrees + b.Degrees);
        public static Angle operator -(Angle a, Angle b) => new Angle(a.Degrees - b.Degrees);

        public static Angle FromDegrees(double degrees) => new Angle(degrees);

        public double Radians => Degrees * Math.PI / 180.0;

        public static Angle FromRadians(double radians) => new Angle(radians * 180.0 / Math.PI);

        public static Angle operator *(Angle a, double f) => new Angle(a.Degrees * f);
        public static Angle operator /(Angle a, double d) => new Angle(a.Degrees / d);
    }

    /// <summary>A stage position; every axis is optional.</summary>
    public struct Position
    {
        public Position(Length? x, Length? y, Length? z = null, Angle? r = null, Angle? t = null, Angle? b = null)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
            T = t;
            B = b;
        }

        /// <summary>X, Y and Z in meters.</summary>
        public Position(double x, double y, double z) : this(Length.FromMeters(x), Length.FromMeters(y), Length.FromMeters(z))
        {
        }

        public Length? X { get; }
        public Length? Y { get; }
        public Length? Z { get; }
        public Angle? R { get; }
        /// <summary>The stage tilts.</summary>
        public Angle? T { get; }
        public Angle? B { get; }

        /// <summary>True when no coordinate is set.</summary>
        public bool IsEmpty => X == null && Y == null && Z == null && R == null && T == null && B == null;

        public static bool operator ==(Position a, Position b) => a.Equals(b);
        public static bool operator !=(Position a, Position b) => !a.Equals(b);
        public override bool Equals(object obj) => obj is Position p && X.Equals(p.X) && Y.Equals(p.Y) && Z.Equals(p.Z) && R.Equals(p.R) && T.Equals(p.T) && B.Equals(p.B);
        public override int GetHashCode() => (X, Y, Z, R, T, B).GetHashCode();
    }

    /// <summary>Bytes of acquired data, of all data once complete, and per channel.</summary>
    public struct DataSize
    {
        public DataSize(long acquired, long total, long perChannel)
        {
            Acquired = acquired;
            Total = total;
            PerChannel = perChannel;
        }

        public long Acquired { get; }
        public long Total { get; }
        public long PerChannel { get; }
    }
}
