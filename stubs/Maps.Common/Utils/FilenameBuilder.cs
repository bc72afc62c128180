// Stand-in for the Maps common library's tile file names (Maps.Common.Utils.FilenameBuilder): a tile's
// file is named by its row, column, plane, channel and time frame, then the plug-in's info, if any,
// after a dot, then the extension: "Tile_001-002-000003_1-000.info.tif".
using System.IO;

namespace Maps.Common.Utils
{
    public static class FilenameBuilder
    {
        public static string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string pluginInfo, string extension)
        {
            var name = string.Format("Tile_{0:D3}-{1:D3}-{2:D6}_{3}-{4:D3}", row, column, plane, channel, timeFrame);
            if (!string.IsNullOrEmpty(pluginInfo))
                name += "." + pluginInfo;
            return name + extension;
        }

        /// <summary>
        /// The reverse of GetTileFilename: the raw name runs to the first dot, the extension from the
        /// last, and the plug-in info (null when there is none) lies between, dots and all.
        /// </summary>
        public static void SplitTileFilename(string filename, out string rawFilename, out string pluginInfo, out string extension)
        {
            var name = Path.GetFileName(filename);
            extension = Path.GetExtension(name);
            var withoutExtension = name.Substring(0, name.Length - extension.Length);
            var firstDot = withoutExtension.IndexOf('.');
            rawFilename = firstDot < 0 ? withoutExtension : withoutExtension.Substring(0, firstDot);
            pluginInfo = firstDot < 0 ? null : withoutExtension.Substring(firstDot + 1);
        }
    }
}
