// Stand-in for the plug-in SDK's value types (Maps.Plugins.DataTypes): the length, angle and stage
// position that plug-in layers report.
namespace Maps.Plugins.DataTypes
{
    public struct Length
    {
        public Length(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static bool operator <(Length a, double meters) => a.Meters < meters;
        public static bool operator >(Length a, double meters) => a.Meters > meters;
    }

    public struct Angle
    {
        public Angle(double degrees)
        {
            Degrees = degrees;
        }

        public double Degrees { get; }
    }

    public struct StagePosition
    {
        public StagePosition(Length? x, Length? y, Length? z, Angle? r)
        {
            X = x;
            Y = y;
            Z = z;
            R = r;
        }

        public Length? X { get; }
        public Length? Y { get; }
        public Length? Z { get; }
        public Angle? R { get; }
    }
}
