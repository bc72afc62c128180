// Stand-in for the plug-in SDK's angle value (Maps.Plugins.DataTypes.AngleValue): an angle given in
// radians, taken wherever an Angle is.
using System;

namespace Maps.Plugins.DataTypes
{
    public struct AngleValue
    {
        public AngleValue(double radians)
        {
            Radians = radians;
        }

        public double Radians { get; }

        public static implicit operator Angle(AngleValue value) => new Angle(value.Radians * 180.0 / Math.PI);
    }
}
