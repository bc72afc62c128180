// Stand-in for the plug-in SDK's data model contracts (Maps.Plugins.Interfaces): layers, tiles,
// projects, channels and the plug-in roles that own layers, as plug-ins see them.
using System;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    public interface ILayerPluginInfo
    {
        /// <summary>The layer's metadata folder, relative to the project folder.</summary>
        string MetaDataLocation { get; }
        /// <summary>The plug-in that owns the layer; empty for a layer no plug-in owns.</summary>
        Guid PluginGuid { get; }
    }

    public interface ILayer : ILayerPluginInfo
    {
        Guid Guid { get; }
        string DisplayName { get; }
        bool IsDestroyed { get; }
        bool HiddenInTreeview { get; }
    }

    public interface IVisibleLayer : ILayer
    {
        bool Visible { get; }
        /// <summary>The transform of the layer's parents, from the layer's plane to the viewer's (meters).</summary>
        System.Windows.Media.Matrix AggregatedTransform { get; }
        Angle LayerRotation { get; }
        /// <summary>Where the layer's centre lies; no X or Y for a layer that lies nowhere.</summary>
        StagePosition StagePosition { get; }
        /// <summary>The layer's area in the viewer's plane, or null for a layer with no area.</summary>
        FovRectangle GetVisibleBounds();
        /// <summary>Moves and turns the layer on the stage by the transform; the description names the change.</summary>
        void ApplyTransform(System.Windows.Media.Matrix transform, string description);
        /// <summary>The layer's width and height on the stage.</summary>
        Length Width { get; }
        Length Height { get; }
    }

    public interface ILayerGroup : IVisibleLayer
    {
        /// <summary>The group's layers, in order.</summary>
        System.Collections.Generic.IEnumerable<ILayer> Layers { get; }
    }

    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
    }

    public interface IImageLayer : IMultiChannelVisibleLayer
    {
        /// <summary>The layer's image data folder, relative to the project folder.</summary>
        string ProjectFileSystemPath { get; }
        int WidthInPixels { get; }
        int HeightInPixels { get; }
        int NumPlanes { get; }
        int NumTimeFrames { get; }
    }

    public interface IAnnotationLayer : IVisibleLayer
    {
        new bool Visible { get; set; }
        bool IsEllipse { get; set; }
        System.Drawing.Color Color { get; set; }
        string Notes { get; set; }
        MicroscopeData MicroscopeData { get; }
    }

    public interface ITileLayer : IMultiChannelVisibleLayer
    {
        Guid PluginGuid { get; }
        StagePosition Origin { get; set; }
        uint Columns { get; set; }
        uint Rows { get; set; }
        Length TileHfw { get; set; }
        Length TileVfw { get; }
        Length HorizontalOverlap { get; set; }
        Length VerticalOverlap { get; set; }
        Angle ScanRotation { get; set; }
        int Planes { get; set; }
        Length PlaneSpacing { get; set; }
        Length FirstPlaneDistance { get; set; }
        int ReferencePlaneIndex { get; set; }
        int DisplayPlaneIndex { get; set; }
        int FirstPlaneIndex { get; set; }
        bool PlanesUnaligned { get; set; }
        int TimeFrames { get; set; }
        Length TotalHfw { get; set; }
        int TilePixelWidth { get; }
        int TilePixelHeight { get; }
        void SetScanResolution(int tilePixelWidth, int tilePixelHeight);
        System.Windows.Media.PixelFormat PixelFormat { get; set; }
        int ReferenceChannelIndex { get; set; }
        bool SuspendTileUpdates { get; set; }
        bool AutoHistogramEqualization { get; set; }
        double AcquisitionProgress { get; set; }
        TileAcquisitionOrder TileAcquisitionOrder { get; set; }
        MaskShape MaskShape { get; set; }
        LayerPermission Permissions { get; set; }
        bool HasAcquiredTiles { get; }
        bool AllTilesAreAcquired { get; }
        event EventHandler DragStarted;
        event EventHandler DragFinished;
        event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    public interface ITile
    {
        int Row { get; }
        int Column { get; }
        bool IsDestroyed { get; }
    }

    public interface IProject
    {
        Guid Guid { get; }
        string DisplayName { get; }
        string FileSystemLocation { get; }
    }

    public interface IChannelDefinition
    {
        Guid Guid { get; }
        string LookupTableName { get; set; }
        bool IsAdditive { get; set; }
        bool IsVisible { get; set; }
        /// <summary>Hands the changed settings on to the imaging.</summary>
        void ApplyChanges();
    }

    public interface IChannelGroup
    {
    }

    public interface IPluginDescriptor
    {
    }

    public interface IHistogram
    {
        void Add(int value);
        ushort MaxPixelIntensity { get; set; }
    }

    /// <summary>A plug-in that owns tile layers.</summary>
    public interface ITileLayerManager
    {
        Guid PluginGuid { get; }
        bool CanServe(ITileLayer tileLayer);
        bool CanBeExported(ITileLayer tileLayer);
        /// <summary>Told of a tile layer exported to another project, with its clone there.</summary>
        void OnExportLayer(ITileLayer sourceLayer, ITileLayer exportedLayer, Services.IConfigurationProvider configurationProvider);
        /// <summary>Copies the plug-in's own data of the grid; true when done.</summary>
        bool OnCopyGrid(ITileLayer source, ITileLayer target);
        bool IsStitchingSupported(ITileLayer tileLayer);
    }

    /// <summary>A plug-in told about the image layers made for it.</summary>
    public interface IImageLayerManager
    {
        void OnCreateNewImageLayer(IImageLayer layer);
    }

    public class LayerNotFoundException : Exception
    {
        public LayerNotFoundException(Guid layerGuid) : base(string.Format("Layer {0} is not found in the current project.", layerGuid))
        {
            LayerGuid = layerGuid;
        }

        public Guid LayerGuid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Exceptions
{
    public class NoProjectException : Exception
    {
        public NoProjectException() : base("No project is open.")
        {
        }
    }
}
