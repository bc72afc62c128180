// Stand-in for the host application's image pyramid manager. A layer's pyramid is the folder
// "Pyramid" in the layer's metadata folder in the current project (an image layer's
// ProjectFileSystemPath) with one folder per channel ("C" and the channel's index) holding
// the full-resolution image; the stand-in makes no lower-resolution levels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Maps.Common.Various;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using IHistogramService = Rendario.Applications.Perseus.Interfaces.IHistogramService;

namespace Rendario.Applications.Perseus
{
    public class ImagePyramidManager : IImagePyramidManager
    {
        private readonly IProjectService projectService;
        private readonly Dictionary<Guid, ImagePyramid> pyramids = new Dictionary<Guid, ImagePyramid>();

        public ImagePyramidManager(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        public ImagePyramid Get(Guid layerGuid)
        {
            lock (pyramids)
            {
                if (!pyramids.TryGetValue(layerGuid, out var pyramid))
                    pyramids.Add(layerGuid, pyramid = new ImagePyramid(layerGuid, GetPyramidFolder(layerGuid)));
                return pyramid;
            }
        }

        public IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFile, ImagePyramidLayer layer) =>
            new ImagePyramidCreator(imageFile.FilePath, GetPyramidFolder(layer.Guid));

        /// <summary>
        /// Deletes the channel's folders (every plane and time frame) and moves the later channels'
        /// folders down one, as channels are read by position; false when the pyramid has no such channel.
        /// </summary>
        public bool RemoveChannelFromPyramidOnDisc(ImagePyramidLayer layer, int channelIndex)
        {
            var pyramid = GetPyramidFolder(layer.Guid);
            if (!Directory.Exists(Path.Combine(pyramid, ImagePyramid.ChannelFolderName(channelIndex))))
                return false;
            var channelFolders = Directory.GetDirectories(pyramid).Select(f => ChannelFolder.Match(Path.GetFileName(f)))
                .Where(m => m.Success).OrderBy(m => int.Parse(m.Groups[2].Value));
            foreach (var match in channelFolders)
            {
                int channel = int.Parse(match.Groups[2].Value);
                if (channel == channelIndex)
                    Directory.Delete(Path.Combine(pyramid, match.Value), true);
                else if (channel > channelIndex)
                    Directory.Move(Path.Combine(pyramid, match.Value), Path.Combine(pyramid, match.Groups[1].Value + ImagePyramid.ChannelFolderName(channel - 1)));
            }
            return true;
        }

        /// <summary>A channel's folder: its plane and time frame part (none for the first ones) and its channel.</summary>
        private static readonly Regex ChannelFolder = new Regex(@"^(T\d+Z\d+)?C(\d+)$");

        /// <summary>Drops what is known of the layer's pyramid, so that it is read again from disk.</summary>
        public void RefreshImagePyramidLayer(ImagePyramidLayer layer) => ClearPyramid(layer.Guid);

        public void ClearPyramid(Guid layerGuid)
        {
            lock (pyramids)
                pyramids.Remove(layerGuid);
        }

        /// <summary>This host queues no pyramid updates, so there is nothing to stop.</summary>
        public void StopQueuedPyramidUpdates(TileLayer tileLayer)
        {
        }

        public IPyramidDataSizeCalculator EstimatePyramidDataSize(TileLayer tileLayer, int? channelsToProcess) =>
            new PyramidDataSizeCalculator(tileLayer, channelsToProcess);

        public string GetPyramidLocation(ImagePyramidLayer layer) => GetPyramidFolder(layer.Guid);

        /// <summary>The first plane of the first time frame is the channel's folder; other planes and time frames have their own.</summary>
        public string GetPyramidFolderName(int timeFrame, int plane, int channel) =>
            timeFrame == 0 && plane == 0 ? ImagePyramid.ChannelFolderName(channel) : string.Format("T{0}Z{1}{2}", timeFrame, plane, ImagePyramid.ChannelFolderName(channel));

        public string GetPyramidFolderForPyramidLayer(ImagePyramidLayer layer, int timeFrame, int plane, int channel) =>
            Path.Combine(GetPyramidLocation(layer), GetPyramidFolderName(timeFrame, plane, channel));

        public PyramidPreprocessParameters CreatePreprocessParameters(ObservableCollection<ChannelDefinition> channels, ObservableCollection<ChannelGroup> channelGroups,
            IHistogramService histogramService, Action<double> progress) =>
            new PyramidPreprocessParameters(channels, channelGroups, histogramService, progress);

        /// <summary>
        /// Gives the layer a channel for each channel of the helper's image and copies, for each channel,
        /// the images of the series (the current one for null) at the current plane and the first time
        /// frame into the channel's folder, named by series. The transform is the host's to draw with, and the
        /// preprocessing of several channels is given by no caller here.
        /// </summary>
        public IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFile, ImagePyramidLayer layer, System.Windows.Media.Matrix transform,
            PyramidPreprocessParameters multiChannelPreprocessParameters, List<int> seriesIds = null)
        {
            for (int c = layer.ChannelDefinitions.Count; c < imageFile.NumChannels; c++)
                layer.ChannelDefinitions.Add(new ChannelDefinition("Channel " + (c + 1)));
            var files = new List<Tuple<int, int, string>>();
            foreach (int series in seriesIds ?? new List<int> { imageFile.CurrentSeries })
                for (int c = 0; c < imageFile.NumChannels; c++)
                    files.Add(Tuple.Create(c, series, imageFile.GetImageFile(series, imageFile.CurrentZPlane, c, 0)));
            return new ImagePyramidCreator(files, GetPyramidFolder(layer.Guid));
        }

        public IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer) =>
            new ImagePyramidCreator(layer.LargeImage.FilePath, GetPyramidFolder(layer.Guid));

        /// <summary>Known from the Guid alone, so that a pyramid can be made before its layer joins the project.</summary>
        private string GetPyramidFolder(Guid layerGuid) =>
            Path.Combine(projectService.CurrentProject.FileSystemLocation, PerseusProject.MetadataFolder, layerGuid.ToString(), ImagePyramidLayer.PyramidFolder);

        /// <summary>Copies each image into its channel's folder of the pyramid, named by its series.</summary>
        private class ImagePyramidCreator : BackgroundProcess, IImagePyramidCreator
        {
            private readonly List<Tuple<int, int, string>> images;
            private readonly string pyramidFolder;

            /// <summary>The image as the first channel's.</summary>
            public ImagePyramidCreator(string imagePath, string pyramidFolder)
                : this(new List<Tuple<int, int, string>> { Tuple.Create(0, 0, imagePath) }, pyramidFolder)
            {
            }

            /// <summary>Images by channel and series.</summary>
            public ImagePyramidCreator(List<Tuple<int, int, string>> images, string pyramidFolder)
            {
                this.images = images;
                this.pyramidFolder = pyramidFolder;
            }

            public string PyramidLocation => pyramidFolder;

            protected override void DoWork()
            {
                for (int i = 0; i < images.Count && !CancellationPending; i++)
                {
                    var folder = Path.Combine(pyramidFolder, ImagePyramid.ChannelFolderName(images[i].Item1));
                    Directory.CreateDirectory(folder);
                    File.Copy(images[i].Item3, Path.Combine(folder, images[i].Item2 + Path.GetExtension(images[i].Item3)), true);
                    ReportProgress(100f * (i + 1) / images.Count);
                }
            }
        }

        /// <summary>
        /// Counts the full-resolution bytes of each tile image, acquired ones and all of the grid, and adds
        /// a third for the lower-resolution levels.
        /// </summary>
        private class PyramidDataSizeCalculator : BackgroundProcess, IPyramidDataSizeCalculator
        {
            private readonly TileLayer tileLayer;
            private readonly int? channelsToProcess;

            public PyramidDataSizeCalculator(TileLayer tileLayer, int? channelsToProcess)
            {
                this.tileLayer = tileLayer;
                this.channelsToProcess = channelsToProcess;
            }

            public long AcquiredSpace { get; private set; }
            public long TotalSpace { get; private set; }
            public long SpacePerChannel { get; private set; }

            protected override void DoWork()
            {
                int channels = Math.Min(channelsToProcess ?? tileLayer.ChannelDefinitions.Count, tileLayer.ChannelDefinitions.Count);
                long bytesPerImage = (tileLayer.BitsPerPixel == 16 ? 2L : 1L) * tileLayer.ScanResolution.Width * tileLayer.ScanResolution.Height * 4 / 3;
                var tiles = tileLayer.Tiles.Cast<TileData>().Where(t => t != null).ToList();
                long images = (long)tileLayer.TimeFrames * tileLayer.Planes;
                SpacePerChannel = tiles.Count * images * bytesPerImage;
                TotalSpace = SpacePerChannel * channels;
                AcquiredSpace = tiles.Count(t => t.Acquired) * images * bytesPerImage * channels;
            }
        }

        /// <summary>A multi-channel provider for a pyramid folder laid out by time frame, plane and channel; else the first channel's.</summary>
        public ITileImageProvider GetTileImageProvider(Guid layerGuid)
        {
            var folder = GetPyramidFolder(layerGuid);
            if (MultiChannelTileImageProvider.Holds(folder))
                return new MultiChannelTileImageProvider(folder);
            return new PerseusTileImageProvider(Path.Combine(folder, ImagePyramid.ChannelFolderName(0)), Get(layerGuid).TileSize,
                ImagePyramid.DefaultTilePathTemplate, null, true);
        }
    }
}
