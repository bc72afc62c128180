// Stand-in for the plug-in SDK's image service contracts (Maps.Plugins.Interfaces.Services): image data,
// tile names, image processing, grid detection and focus stacks, with their arguments and results.
// Members whose signature names a WPF type (GetTileImage, DrawPyramidToImage, MatchAndFindImages) are
// left out: src never calls them through the interface, and Mono could not load a class implementing them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Maps.Common.OpenCV;
using Maps.Common.Pyramid;
using Maps.Plugins.DataTypes;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class TileAcquisitionFinishedEventArgs : EventArgs
    {
        public Guid TileLayerGuid { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public int Plane { get; set; }
        public int Channel { get; set; }
        public int TimeFrame { get; set; }
        public string FullTileImagePath { get; set; }
    }

    /// <summary>Names the snapshot layers of one group of images.</summary>
    public class ImageGroupDescriptor
    {
        public ImageGroupDescriptor(string prefixGroup)
        {
            PrefixGroup = prefixGroup;
        }

        public string PrefixGroup { get; }
    }

    public interface IImageNameGenerator
    {
        string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string pluginInfo, string extension);
        string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string extension);
        void SplitTileFilename(string filename, out string rawFilename, out string pluginInfo, out string extension);
    }

    public interface IImageDataService : IImageNameGenerator
    {
        event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionFinished;
        event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;

        void AddRawImage(string fullRawImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource);
        void AddNavigationImageToProject(string fullImagePath, string displayName, BaseTypes.Position position, BaseTypes.Length horizontalFieldWidth, BaseTypes.Length verticalFieldWidth);
        void AddNavigationImageToProject(string fullImagePath, string displayName);
        FovRectangle AddSnapshotToProject(string fullImagePath, ImageGroupDescriptor groupDescriptor, BaseTypes.Position stagePosition, BaseTypes.Length hfw, BaseTypes.Angle? rotation = default(BaseTypes.Angle?), bool addAsBackground = false);
        FovRectangle AddSnapshotToProject(string fullImagePath, string prefixSnapshotLayerName, BaseTypes.Position stagePosition, BaseTypes.Length hfw, BaseTypes.Angle? rotation = default(BaseTypes.Angle?), bool addAsBackground = false);
        void AddPreviewTileToProject(string fullImagePath, ITileLayer tileLayer, BaseTypes.Position stagePosition, BaseTypes.Length hfw, BaseTypes.Angle? rotation = default(BaseTypes.Angle?));
        string GetImagePath(Guid imageLayerGuid);
        ImagePyramid CreateSingleChannelPyramid(IImageLayer sourceLayer, int channel, int zPlane, int timeFrame, PerseusBitmapCache tileImageProviderCache);

        void TileStarted(Guid tileLayerGuid, int row, int column);
        void TileFinished(Guid tileLayerGuid, int row, int column);
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, bool keepSource, double? acquisitionProgress = null);
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, double? acquisitionProgress = null);
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, bool keepSource, Rectangle subRect, double? acquisitionProgress = null);
        void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, Rectangle subRect, double? acquisitionProgress = null);
        bool HasTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame);
        bool HasTileImage(ITile tile, int plane, int channel, int timeFrame);
        Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame);
        string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel, int plane, int timeFrame);
        string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel);

        void ClearNavigationImageAlignment();
        bool NavigationImageAlignmentExists();
        void SaveNavigationImageAlignment(ILayer navLayer);

        ImagePyramid GetPyramidForLayer(Guid layerGuid);
        void DrawPyramidToFile(Guid layerGuid, string fileName, Size? desiredSize = null, ImageFormat desiredFormat = null);
    }

    /// <summary>Progress in percent and what is being done.</summary>
    public delegate void ProgressUpdateDelegate(double progress, string message);

    /// <summary>Where a found image lies on the stage: its centre, rotation and size.</summary>
    public class FoundLocation
    {
        public FoundLocation(BaseTypes.Position position, BaseTypes.Angle rotation, BaseTypes.Length width, BaseTypes.Length height)
        {
            Position = position;
            Rotation = rotation;
            Width = width;
            Height = height;
        }

        public BaseTypes.Position Position { get; }
        public BaseTypes.Angle Rotation { get; }
        public BaseTypes.Length Width { get; }
        public BaseTypes.Length Height { get; }
    }

    public class ImageFinderResults
    {
        public ImageFinderResults(List<FoundLocation> foundLocations)
        {
            FoundLocations = foundLocations;
        }

        public List<FoundLocation> FoundLocations { get; }
    }

    /// <summary>Two image files to match; the second was taken at a known stage position and rotation.</summary>
    public class MatchImageParameters
    {
        public string FirstImageFile { get; set; }
        public string SecondImageFile { get; set; }
        public BaseTypes.Position SecondImageStagePosition { get; set; }
        public BaseTypes.Angle SecondImageRotation { get; set; }
        public BaseTypes.Length PixelSize { get; set; }
        public int PatternWidth { get; set; }
        public int PatternHeight { get; set; }
    }

    public class MatchImageResults
    {
        public MatchImageResults(FoundLocation foundLocation, bool passed)
        {
            FoundLocation = foundLocation;
            Passed = passed;
        }

        public FoundLocation FoundLocation { get; }
        public bool Passed { get; }
    }

    public interface IImageProcessingService
    {
        Task<MatchImageResults> MatchImageAsync(MatchImageParameters matchParams);
        Task<Tuple<ImageOffset, bool>> MatchImageOffsetAsync(string firstImageFile, string secondImageFile);
        void RotateImage(string imageFile, BaseTypes.Angle rotationAngle);
        void RotateImageAndKeepData(string imageFile, BaseTypes.Angle rotationAngle);
        void MergeFocusStack(List<string> imageFiles, string outputPath);
    }

    public interface IGridDetectionService
    {
        bool IsActive(Guid pluginGuid);
        void Activate(Guid pluginGuid);
        IList<ITileLayer> GetGridTileLayers();
        void AddSquaresDetectedOnLayer(Guid tileLayerGuid, IEnumerable<FovRectangle> detectedGrids);
        bool IsLayerWithDetectedSquares(Guid tileLayerGuid);
        double ClearSquaresDetected(Guid tileLayerGuid, Action<double, string> updateProgress, double initMaxProgress);
        Task ApplyGridMaskAsync(ITileLayer sourceTileLayer, ITileLayer sourceGridTileLayer);
        event EventHandler GridTileLayersChanged;
    }

    public interface IFocusStackProcessingService
    {
        ITileLayer CreateMergedLayer(ITileLayer tileLayer);
        void ProcessFocusStack(ITileLayer tileLayer, int channel, ITile tile, string outputPath);
    }
}

namespace Maps.Plugins.Interfaces
{
    public class TileNotFoundException : Exception
    {
        public TileNotFoundException(Guid tileLayerGuid, int row, int column)
            : base(string.Format("Tile [{0},{1}] is not found in tile layer {2}.", row, column, tileLayerGuid))
        {
            TileLayerGuid = tileLayerGuid;
            Row = row;
            Column = column;
        }

        public Guid TileLayerGuid { get; }
        public int Row { get; }
        public int Column { get; }
    }
}
