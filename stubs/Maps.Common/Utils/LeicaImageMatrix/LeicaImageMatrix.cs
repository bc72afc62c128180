// Stand-in for the Maps common library's Leica image matrix (Maps.Common.Utils.LeicaImageMatrix): the
// images of a Leica scan with their channel, plane, time and field indices, and the scan's channels.
using System.Collections.Generic;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils.LeicaImageMatrix
{
    public class LeicaImageMatrix
    {
        public Position StagePosition { get; set; }
        public List<string> ChannelNames { get; } = new List<string>();
        public List<Color> ChannelColors { get; } = new List<Color>();
        public List<LeicaMatrixImage> Images { get; } = new List<LeicaMatrixImage>();
        /// <summary>The images that stand for a field: channel 0, plane 0 (one per series).</summary>
        public List<LeicaMatrixImage> IndexedImages { get; } = new List<LeicaMatrixImage>();
    }

    public class LeicaMatrixImage
    {
        public LeicaMatrixImage(string imageFile)
        {
            ImageFile = imageFile;
        }

        public string ImageFile { get; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public int CIndex { get; set; }
        public int ZIndex { get; set; }
        public int TIndex { get; set; }
        public int XIndex { get; set; }
        public int YIndex { get; set; }
        public Position StagePosition { get; set; }
        public Length Width { get; set; }
        public Length Height { get; set; }
        public PixelFormat PixelFormat { get; set; }
        public Matrix ImageTransform { get; set; } = Matrix.Identity;
    }
}
