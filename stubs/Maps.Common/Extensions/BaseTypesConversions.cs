// Stand-in for the Maps common library's base-type conversions (Maps.Common.Extensions): between the
// plug-in SDK's value types, the host's base types, the host's quantities and the stage position.
using Rendario.Common.Quantities;
using Rendario.Types;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using PluginTypes = Maps.Plugins.DataTypes;
using Sal = Rendario.Applications.SAL;

namespace Maps.Common.Extensions
{
    public static class BaseTypesConversions
    {
        public static Length ToRendarioType(this PluginTypes.Length length) => new Length(length.Meters);

        public static Length ToRendarioType(this BaseTypes.Length length) => new Length(length.Meters);

        public static Angle ToRendarioType(this PluginTypes.Angle angle) => Angle.FromDegrees(angle.Degrees);

        public static Angle ToRendarioType(this BaseTypes.Angle angle) => Angle.FromDegrees(angle.Degrees);

        public static BaseTypes.Length ToBaseType(this Length length) => BaseTypes.Length.FromMeters(length.Meters);

        public static BaseTypes.Length ToBaseType(this PluginTypes.Length length) => BaseTypes.Length.FromMeters(length.Meters);

        public static BaseTypes.Angle ToBaseType(this PluginTypes.Angle angle) => new BaseTypes.Angle(angle.Degrees);

        public static BaseTypes.Angle ToBaseType(this Angle angle) => new BaseTypes.Angle(angle.Degrees);

        public static BaseTypes.Position ToBaseType(this PluginTypes.StagePosition position) =>
            new BaseTypes.Position(position.X?.ToBaseType(), position.Y?.ToBaseType(), position.Z?.ToBaseType(), position.R?.ToBaseType());

        public static PluginTypes.Length ToPluginType(this BaseTypes.Length length) => new PluginTypes.Length(length.Meters);

        public static PluginTypes.Length ToPluginType(this Length length) => new PluginTypes.Length(length.Meters);

        public static PluginTypes.Angle ToPluginType(this Angle angle) => new PluginTypes.Angle(angle.Degrees);

        public static PluginTypes.StagePosition ToPluginType(this Sal.Position position) =>
            new PluginTypes.StagePosition(position.X.ToPluginType(), position.Y.ToPluginType(), position.Z?.ToPluginType(), position.R?.ToPluginType());

        public static Sal.Position ToSal(this BaseTypes.Position position) => new Sal.Position
        {
            X = position.X.GetValueOrDefault().ToRendarioType(),
            Y = position.Y.GetValueOrDefault().ToRendarioType(),
            Z = position.Z?.ToRendarioType(),
            R = position.R?.ToRendarioType()
        };

        public static PointLength ToPointLength(this BaseTypes.Position position) =>
            new PointLength(position.X.GetValueOrDefault().ToRendarioType(), position.Y.GetValueOrDefault().ToRendarioType());

        public static PluginTypes.Angle ToPluginType(this BaseTypes.Angle angle) => new PluginTypes.Angle(angle.Degrees);

        public static Length ToQuantity(this BaseTypes.Length length) => length.ToRendarioType();

        public static Angle ToQuantity(this BaseTypes.Angle angle) => angle.ToRendarioType();

        public static Angle ToQuantity(this PluginTypes.Angle angle) => angle.ToRendarioType();
    }
}
