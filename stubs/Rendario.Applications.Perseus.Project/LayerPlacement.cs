// Stand-in for where the host's layers lie (Rendario.Applications.Perseus.Project): the visible layer
// contract and each placed layer's centre, turn and size on the stage. Layer-local points are measured
// from the layer's centre along its own turned axes.
using System;
using System.Collections.ObjectModel;
using Rendario.Common.Quantities;
using Rendario.Types;
using Sal = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Project
{
    public interface IVisibleLayer : ILayer
    {
        bool Visible { get; }
        /// <summary>The transforms applied to the layer, oldest first.</summary>
        ObservableCollection<TransformData> TransformHistory { get; }
    }

    public struct LayerPlacement
    {
        public LayerPlacement(Sal.Position center, Angle rotation, Length width, Length height)
        {
            Center = center;
            Rotation = rotation;
            Width = width;
            Height = height;
        }

        public Sal.Position Center { get; }
        public Angle Rotation { get; }
        public Length Width { get; }
        public Length Height { get; }

        /// <summary>
        /// Image (a large image unturned) and annotation layers lie at their stage position; a tile layer's grid is centred on its
        /// origin, tiles stepping by their size less the overlap. Groups and other layers lie nowhere (null).
        /// </summary>
        public static LayerPlacement? Of(ILayer layer)
        {
            switch (layer)
            {
                case ImagePyramidLayer image:
                    return new LayerPlacement(image.StagePosition, image.LayerRotation, image.HorizontalFieldWidth, image.VerticalFieldWidth);
                case LargeImageLayer largeImage:
                    return new LayerPlacement(largeImage.StagePosition, Angle.FromDegrees(0), largeImage.HorizontalFieldWidth, largeImage.VerticalFieldWidth);
                case AnnotationLayer annotation:
                    return new LayerPlacement(annotation.StagePosition, annotation.LayerRotation, annotation.Size.Width, annotation.Size.Height);
                case TileLayer tiles:
                    return new LayerPlacement(tiles.Origin, tiles.LayerRotation,
                        GridLength(tiles.Columns, tiles.TileHfw, tiles.OverlapHorizontal), GridLength(tiles.Rows, tiles.TileVfw, tiles.OverlapVertical));
                default:
                    return null;
            }
        }

        public PointLength ToStage(PointLength layerPoint)
        {
            double cos = Math.Cos(Rotation.Radians), sin = Math.Sin(Rotation.Radians);
            double x = layerPoint.X.Meters, y = layerPoint.Y.Meters;
            return new PointLength(new Length(Center.X.Meters + x * cos - y * sin), new Length(Center.Y.Meters + x * sin + y * cos));
        }

        public PointLength ToLayer(PointLength stagePoint)
        {
            double cos = Math.Cos(Rotation.Radians), sin = Math.Sin(Rotation.Radians);
            double x = stagePoint.X.Meters - Center.X.Meters, y = stagePoint.Y.Meters - Center.Y.Meters;
            return new PointLength(new Length(x * cos + y * sin), new Length(-x * sin + y * cos));
        }

        public bool Contains(PointLength stagePoint)
        {
            var local = ToLayer(stagePoint);
            return Math.Abs(local.X.Meters) <= Width.Meters / 2 && Math.Abs(local.Y.Meters) <= Height.Meters / 2;
        }

        private static Length GridLength(uint count, Length tile, Length overlap) =>
            count == 0 ? new Length(0) : new Length(count * (tile.Meters - overlap.Meters) + overlap.Meters);
    }
}
