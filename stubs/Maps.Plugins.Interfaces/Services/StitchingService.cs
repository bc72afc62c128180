// Stand-in for the plug-in SDK's stitching contracts (Maps.Plugins.Interfaces.Services): the service,
// its event arguments, the parameters of a stitch job and the stitched positions of the tiles.
using System;
using System.Collections.Generic;
using System.Drawing;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Stitching.Types;
using HostMultiChannelVisibleLayer = Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer;
using HostTileLayer = Rendario.Applications.Perseus.Project.TileLayer;

namespace Maps.Plugins.Interfaces.Services
{
    public enum StitchingState { Idle, Registering, Stitching }

    public class StitchingStateEventArgs : EventArgs
    {
        public StitchingState StitchingState { get; set; }
    }

    public class InitiateStitchingEventArgs : EventArgs
    {
        public ITileLayer TileLayer { get; set; }
    }

    /// <summary>The (host's) tile layer that was stitched and the image layer and file made of it.</summary>
    public class StitchingCompletedEventArgs : EventArgs
    {
        public StitchingCompletedEventArgs(HostTileLayer sourceTileLayer, HostMultiChannelVisibleLayer outputImageLayer, string outputFileName)
        {
            SourceTileLayer = sourceTileLayer;
            OutputImageLayer = outputImageLayer;
            OutputFileName = outputFileName;
        }

        public HostTileLayer SourceTileLayer { get; }
        public Rendario.Applications.Perseus.Project.ILayer OutputImageLayer { get; }
        public string OutputFileName { get; }
    }

    public interface IStitchedTileInfo
    {
        int Row { get; }
        int Column { get; }
        PointF StitchedPosition { get; }
        Size ImageSize { get; }
    }

    public interface IStitchingResult
    {
        IStitchedTileInfo GetStitchedTileInfo(int row, int column);
    }

    public class QueueStitchJobParameters
    {
        public QueueStitchJobParameters(ITileLayer tileLayer, string imageDirectory, string targetFilename, bool clipBoundaries,
            bool blendTiles, bool flattened, bool importPyramidToProject, bool exportToImage, bool waitForRegistration, bool autorun,
            bool addScaleBar, bool normalizeBrightness, int? targetImagePixelWidth, Size? customSize, bool useCalculatedPositions)
        {
            TileLayer = tileLayer;
            ImageDirectory = imageDirectory;
            TargetFilename = targetFilename;
            ClipBoundaries = clipBoundaries;
            BlendTiles = blendTiles;
            Flattened = flattened;
            ImportPyramidToProject = importPyramidToProject;
            ExportToImage = exportToImage;
            WaitForRegistration = waitForRegistration;
            Autorun = autorun;
            AddScaleBar = addScaleBar;
            NormalizeBrightness = normalizeBrightness;
            TargetImagePixelWidth = targetImagePixelWidth;
            CustomSize = customSize;
            UseCalculatedPositions = useCalculatedPositions;
        }

        public ITileLayer TileLayer { get; }
        public string ImageDirectory { get; }
        public string TargetFilename { get; }
        public bool ClipBoundaries { get; }
        public bool BlendTiles { get; }
        public bool Flattened { get; }
        public bool ImportPyramidToProject { get; }
        public bool ExportToImage { get; }
        public bool WaitForRegistration { get; }
        public bool Autorun { get; }
        public bool AddScaleBar { get; }
        public bool NormalizeBrightness { get; }
        public int? TargetImagePixelWidth { get; }
        public Size? CustomSize { get; }
        public bool UseCalculatedPositions { get; }
    }

    public interface IStitchingService
    {
        event EventHandler<InitiateStitchingEventArgs> InitiateManualStitchingRequest;
        event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;
        event EventHandler<StitchingStateEventArgs> StitchingStateChanged;
        bool Autostitch { get; }
        Angle GetScanRotationOffset(ITileLayer tileLayer);
        bool CanGetScanRotationOffset(ITileLayer tileLayer);
        double GetHfwCorrection(ITileLayer tileLayer);
        bool CanGetHfwCorrection(ITileLayer tileLayer);
        double GetMaxErrorMargin(ITileLayer tileLayer);
        double GetAverageRelativePositionDiffSize(ITileLayer tileLayer);
        (Length Horizontal, Length Vertical) GetAverageShift(ITileLayer tileLayer);
        int GetInvalidRegistrationCount(ITileLayer tileLayer);
        int GetValidRegistrationCount(ITileLayer tileLayer);
        TileRegistrationCollection GetTileRegistrationCollection(ITileLayer tileLayer);
        void InitiateManualStitching(ITileLayer tileLayer);
        void QueueStitchJob(ITileLayer tileLayer);
        IJob QueueStitchJob(QueueStitchJobParameters queueStitchJobParameters);
        void QueueStitchAndAdjustAllJobs(IList<ITileLayer> tileLayers, string targetDirectory);
        bool IsReadyForStitching(ITileLayer tileLayer);
        bool IsReadyForStitching(ITileLayer tileLayer, out string reasonNotReady);
        bool CanBeStitched(ITileLayer tileLayer, out string reasonCantStitch);
        bool HasStitchingResults(ITileLayer tileLayer);
        IStitchingResult GetStitchingResult(ITileLayer tileLayer);
    }
}
