// Stand-in for the plug-in SDK's tile layer value types (Maps.Plugins.DataTypes).
namespace Maps.Plugins.DataTypes
{
    /// <summary>The order in which the tiles of a tile layer are acquired.</summary>
    public enum TileAcquisitionOrder { RowByRow, Meander }

    /// <summary>The shape that masks the tiles of a tile layer.</summary>
    public enum MaskShape { None, Rectangle, Ellipse }
}
