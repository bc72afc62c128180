// Stand-in for the host application's stitching contracts (Rendario.Applications.Perseus.Interfaces):
// the stitching data of a tile layer, the stitch job and its image format, the processing job
// director that runs such jobs, the stitch manager's state event and the user's stitching settings.
using System;
using System.Collections.Generic;
using System.Drawing;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The stitching data of a tile layer: its tile set and the registrations found so far.</summary>
    public class StitchingDataStore
    {
        public StitchingDataStore(TileSet tileSet)
        {
            TileSet = tileSet;
        }

        /// <summary>Held while reading or changing the registrations, which registration changes while it runs.</summary>
        public object SyncObject { get; } = new object();

        public TileSet TileSet { get; }

        public TileRegistrationCollection Registrations { get; } = new TileRegistrationCollection();
    }

    public enum ImageFormat { none, raw, tiff }

    /// <summary>Stitches a plane and time frame of a tile layer into an image file or an image layer.</summary>
    public class StitchJob : IJob
    {
        public StitchJob(TileLayer tileLayer, int plane, int timeFrame, IEnumerable<int> channels, string imageDirectory, string targetFilename,
            bool clipBoundaries, bool blendTiles, bool normalizeBrightness, bool addScaleBar)
        {
            TileLayer = tileLayer;
            Plane = plane;
            TimeFrame = timeFrame;
            Channels = channels;
            ImageDirectory = imageDirectory;
            TargetFilename = targetFilename;
            ClipBoundaries = clipBoundaries;
            BlendTiles = blendTiles;
            NormalizeBrightness = normalizeBrightness;
            AddScaleBar = addScaleBar;
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public TileLayer TileLayer { get; }
        public int Plane { get; }
        public int TimeFrame { get; }
        /// <summary>The channels to stitch; null for all.</summary>
        public IEnumerable<int> Channels { get; }
        public string ImageDirectory { get; }
        public string TargetFilename { get; }
        public bool ClipBoundaries { get; }
        public bool BlendTiles { get; }
        public bool NormalizeBrightness { get; }
        public bool AddScaleBar { get; }
        public bool EnableScaleBar { get; set; }
        public bool UseCalculatedPositions { get; set; }
        public bool Flattened { get; set; }
        public bool ImportPyramidToProject { get; set; }
        public ImageFormat ImageFormat { get; set; }
        public bool WaitForRegistration { get; set; }
        public int TargetImagePixelWidth { get; set; }
        public Size CustomSize { get; set; }
    }

    /// <summary>Runs the processing jobs (such as stitching) one after another.</summary>
    public interface IProcessingJobDirector
    {
        void QueueJob(IJob job);
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(StitchingState state) { State = state; }

        public StitchingState State { get; }
    }

    public enum StitchingPreset { Default, Custom }

    public interface IStitchingSettings
    {
        bool Autostitch { get; }
        StitchingPreset StitchingPreset { get; }
        bool StitchToProject { get; }
        bool StitchToFile { get; }
        bool CropStitchedImage { get; }
        bool BlendStitchedTiles { get; }
        bool NormalizeBrightess { get; }
        bool AddScaleBar { get; }
        int? TargetImagePixelWidth { get; }
        bool UseCalculatedPositions { get; }
    }

    /// <summary>The user's stitching settings, as the configuration service hands them out.</summary>
    public class StitchingSettings : IStitchingSettings
    {
        public bool Autostitch { get; set; }
        public StitchingPreset StitchingPreset { get; set; }
        public bool StitchToProject { get; set; } = true;
        public bool StitchToFile { get; set; }
        public bool CropStitchedImage { get; set; } = true;
        public bool BlendStitchedTiles { get; set; } = true;
        public bool NormalizeBrightess { get; set; }
        public bool AddScaleBar { get; set; }
        public int? TargetImagePixelWidth { get; set; }
        public bool UseCalculatedPositions { get; set; }
    }
}
