// Stand-in for the host application's image-side project pieces (Rendario.Applications.Perseus.Project):
// a transform kept in a layer's history, a tile layer's preview tiles and its detected grid squares.
// Plain classes that load under Mono.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Rendario.Common.Quantities;
using Sal = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One transform applied to a layer, kept as the six values of an affine matrix.</summary>
    public class TransformData
    {
        public double M11 { get; set; } = 1;
        public double M12 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; } = 1;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }

    /// <summary>The preview images of a tile layer's tiles, shown until real tiles are acquired.</summary>
    public class PreviewTileLayer : LayerGroup
    {
        /// <summary>Removes every preview image layer and deletes its folder in the project.</summary>
        public void Clear(string projectPath)
        {
            foreach (var layer in Layers.ToList())
            {
                Layers.Remove(layer);
                var folder = Path.Combine(projectPath, layer.MetaDataLocation);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// The squares detected on a tile layer, one annotation layer per square. The squares come as
    /// rectangles of the viewer's plane, whose Y axis points opposite to the stage's.
    /// </summary>
    public class GridSquaresLayer : LayerGroup
    {
        public GridSquaresLayer(TileLayer tileLayer, IEnumerable<FovRectangle> detectedGrids)
        {
            DisplayName = tileLayer.DisplayName + " grid squares";
            DetectedGridsPoints = new List<List<System.Windows.Point>>();
            int number = 1;
            foreach (var grid in detectedGrids)
            {
                DetectedGridsPoints.Add(StageCorners(grid));
                Layers.Add(new AnnotationLayer("Square " + number++, null)
                {
                    StagePosition = new Sal.Position { X = new Length(grid.X.Meters), Y = new Length(-grid.Y.Meters) },
                    Size = new Rendario.Types.SizeLength(new Length(grid.Width.Meters), new Length(grid.Height.Meters)),
                    LayerRotation = Angle.FromDegrees(grid.RotationAngle.Degrees)
                });
            }
        }

        /// <summary>The corners of each square on the stage, in metres.</summary>
        public List<List<System.Windows.Point>> DetectedGridsPoints { get; }

        /// <summary>The rectangle's corners turned by its rotation about its centre, then put on the stage (Y flipped).</summary>
        private static List<System.Windows.Point> StageCorners(FovRectangle grid)
        {
            double w = grid.Width.Meters / 2, h = grid.Height.Meters / 2, radians = grid.RotationAngle.Degrees * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            return new[] { (-w, -h), (w, -h), (w, h), (-w, h) }
                .Select(c => new System.Windows.Point(grid.X.Meters + c.Item1 * cos - c.Item2 * sin, -(grid.Y.Meters + c.Item1 * sin + c.Item2 * cos)))
                .ToList();
        }
    }
}
