// Stand-in for the host application's image-side project pieces (Rendario.Applications.Perseus.Project):
// the visible layer contract with its transform history, the large (navigation) image
// layer, a tile layer's preview tiles and its detected grid squares. Plain classes that load under Mono.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces;
using Rendario.Common.Quantities;
using Sal = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Project
{
    public interface IVisibleLayer : ILayer
    {
        /// <summary>The transforms applied to the layer, oldest first.</summary>
        ObservableCollection<TransformData> TransformHistory { get; }
    }

    /// <summary>One transform applied to a layer, kept as the six values of an affine matrix.</summary>
    public class TransformData
    {
        public double M11 { get; set; } = 1;
        public double M12 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; } = 1;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }

        public System.Windows.Media.Matrix Matrix => new System.Windows.Media.Matrix(M11, M12, M21, M22, OffsetX, OffsetY);
    }

    /// <summary>An image file shown as a layer; its content is loaded from the file until unloaded.</summary>
    public class LargeImageLayer : ImagePyramidLayer
    {
        public enum ImageSource { CameraSnapshot, Staging }

        private Bitmap imageContent;

        public LargeImageLayer(string imagePath) : base(Path.GetFileNameWithoutExtension(imagePath), false, imagePath)
        {
        }

        public ImageSource Source { get; set; }

        /// <summary>The image, read from the file on first use.</summary>
        public Bitmap ImageContent => imageContent ?? (imageContent = new Bitmap(SourceImagePath));

        /// <summary>Lets go of the image and its file.</summary>
        public void UnloadImageContent()
        {
            imageContent?.Dispose();
            imageContent = null;
        }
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

    /// <summary>The squares detected on a tile layer, one annotation layer per square.</summary>
    public class GridSquaresLayer : LayerGroup
    {
        public GridSquaresLayer(TileLayer tileLayer, IEnumerable<FovRectangle> detectedGrids)
        {
            DisplayName = tileLayer.DisplayName + " grid squares";
            DetectedGridsPoints = new List<List<System.Windows.Point>>();
            int number = 1;
            foreach (var grid in detectedGrids)
            {
                DetectedGridsPoints.Add(grid.GetCorners().ToList());
                Layers.Add(new AnnotationLayer("Square " + number++, null)
                {
                    StagePosition = new Sal.Position { X = new Length(grid.Center.X?.Meters ?? 0), Y = new Length(grid.Center.Y?.Meters ?? 0) },
                    Size = new Rendario.Types.SizeLength(new Length(grid.Width.Meters), new Length(grid.Height.Meters)),
                    LayerRotation = Angle.FromDegrees(grid.Rotation.Degrees)
                });
            }
        }

        /// <summary>The corners of each square on the stage, in metres.</summary>
        public List<List<System.Windows.Point>> DetectedGridsPoints { get; }
    }
}
