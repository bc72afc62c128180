// Stand-in for the host framework's field-of-view helpers (Rendario.Applications.Perseus.Base.Interfaces.Extensions).
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Base.Interfaces.Extensions
{
    public static class FovRectangleFactory
    {
        /// <summary>The rectangle whose top left corner is topLeft; Y grows upwards, so its centre lies half the height below.</summary>
        public static FovRectangle FromTopLeft(PointLength topLeft, SizeLength size) => new FovRectangle
        {
            X = new Maps.Plugins.DataTypes.Length(topLeft.X.Meters + size.Width.Meters / 2),
            Y = new Maps.Plugins.DataTypes.Length(topLeft.Y.Meters - size.Height.Meters / 2),
            Width = new Maps.Plugins.DataTypes.Length(size.Width.Meters),
            Height = new Maps.Plugins.DataTypes.Length(size.Height.Meters)
        };
    }
}
