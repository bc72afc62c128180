// Stand-in for the host's image pyramid (Maps.Common.Pyramid.ImagePyramid): a layer's pyramid folder
// on disk, one sub-folder per channel ("C" and the channel index) holding the full-resolution image.
using System;
using System.IO;
using System.Linq;

namespace Maps.Common.Pyramid
{
    public class ImagePyramid
    {
        public ImagePyramid(Guid layerGuid, string folder)
        {
            LayerGuid = layerGuid;
            Folder = folder;
        }

        public Guid LayerGuid { get; }
        public string Folder { get; }

        public static string ChannelFolderName(int channelIndex) => "C" + channelIndex;

        /// <summary>The full-resolution image of a channel, or null when the channel has none.</summary>
        public string GetChannelImage(int channelIndex)
        {
            var folder = Path.Combine(Folder, ChannelFolderName(channelIndex));
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).FirstOrDefault() : null;
        }
    }
}
