// Stand-in for the Maps common library's tiling math (Maps.Common.TilingMath.StagePositioning): where
// the tiles of a grid lie on the stage. The origin is the centre of the grid; tiles step by their
// size less the overlap, columns along X and rows along Y, and the grid is turned by its rotation
// about the origin.
using System;
using Rendario.Common.Quantities;
using Rendario.Types;

namespace Maps.Common.TilingMath
{
    public class StagePositioning
    {
        private readonly PointLength origin;
        private readonly uint columns;
        private readonly uint rows;
        private readonly Length tileHfw;
        private readonly Length tileVfw;
        private readonly Length overlapHorizontal;
        private readonly Length overlapVertical;
        private readonly Angle rotation;

        public StagePositioning(PointLength origin, uint columns, uint rows, Length tileHfw, Length tileVfw,
            Length overlapHorizontal, Length overlapVertical, bool acquirable, PointD stageMinimum, PointD stageMaximum, Angle rotation)
        {
            this.origin = origin;
            this.columns = columns;
            this.rows = rows;
            this.tileHfw = tileHfw;
            this.tileVfw = tileVfw;
            this.overlapHorizontal = overlapHorizontal;
            this.overlapVertical = overlapVertical;
            this.rotation = rotation;
        }

        public PointLength GetCenterPositionOfTile(uint row, uint column)
        {
            double x = (column - (columns - 1) / 2.0) * (tileHfw - overlapHorizontal).Meters;
            double y = (row - (rows - 1) / 2.0) * (tileVfw - overlapVertical).Meters;
            double cos = Math.Cos(rotation.Radians), sin = Math.Sin(rotation.Radians);
            return new PointLength(
                new Length(origin.X.Meters + x * cos - y * sin),
                new Length(origin.Y.Meters + x * sin + y * cos));
        }

        public RectangleLength GetTileArea(uint row, uint column) =>
            new RectangleLength(GetCenterPositionOfTile(row, column), tileHfw, tileVfw);

        /// <summary>The size of each of count tiles that together cover width, neighbours sharing overlap.</summary>
        public static Length GetTileSize(uint count, Length width, Length overlap) =>
            new Length((width.Meters + (count - 1) * overlap.Meters) / count);
    }
}
