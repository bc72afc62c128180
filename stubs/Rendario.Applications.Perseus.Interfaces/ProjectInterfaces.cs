// Stand-in for the host application's interfaces (Rendario.Applications.Perseus.Interfaces) around
// the project: its watcher, service and history, the recent-project record, the configuration, and
// the host services that keep stitching data, image pyramids, histograms and tile layers, with only
// the members that the services use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Maps.Common.Pyramid;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Hardware.Annotation;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;
using IMultiChannelVisibleLayer = Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer;
using Sal = Rendario.Applications.SAL;
using TileLayerResizedEventArgs = Rendario.Applications.Perseus.Project.TileLayerResizedEventArgs;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class ProjectChangeEventArgs : EventArgs
    {
        public ProjectChangeEventArgs(PerseusProject oldProject, PerseusProject newProject)
        {
            OldProject = oldProject;
            NewProject = newProject;
        }

        public PerseusProject OldProject { get; }
        public PerseusProject NewProject { get; }
    }

    public class CurrentProjectChangedEventArgs : EventArgs
    {
        public CurrentProjectChangedEventArgs(PerseusProject previousProject, PerseusProject newProject)
        {
            PreviousProject = previousProject;
            NewProject = newProject;
        }

        public PerseusProject PreviousProject { get; }
        public PerseusProject NewProject { get; }
    }

    public class TileChangedEventArgs : EventArgs
    {
        public TileChangedEventArgs(TileData tileData, string propertyName)
        {
            TileData = tileData;
            PropertyName = propertyName;
        }

        public TileData TileData { get; }
        public string PropertyName { get; }
    }

    public class ChannelPropertyChangedEventArgs : EventArgs
    {
        public ChannelPropertyChangedEventArgs(IMultiChannelVisibleLayer layer, ChannelDefinition channel, string propertyName)
        {
            Layer = layer;
            Channel = channel;
            PropertyName = propertyName;
        }

        public IMultiChannelVisibleLayer Layer { get; }
        public ChannelDefinition Channel { get; }
        public string PropertyName { get; }
    }

    public class ChannelGroupPropertyChangedEventArgs : EventArgs
    {
        public ChannelGroupPropertyChangedEventArgs(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup, string propertyName)
        {
            Layer = layer;
            ChannelGroup = channelGroup;
            PropertyName = propertyName;
        }

        public IMultiChannelVisibleLayer Layer { get; }
        public IChannelGroup ChannelGroup { get; }
        public string PropertyName { get; }
    }

    /// <summary>Tells of changes to the current project.</summary>
    public interface IProjectWatcher
    {
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        event EventHandler<ProjectChangeEventArgs> ProjectPostChanged;
        event EventHandler<LayerAddedEventArgs> LayerAdded;
        event EventHandler<LayerRemovedEventArgs> LayerBeingRemoved;
        event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        event EventHandler<LayerMovedEventArgs> LayerMoved;
        event EventHandler<TileLayerResetEventArgs> TileLayerReset;
        event EventHandler<TileLayerPlaneResetEventArgs> TileLayerPlaneReset;
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
        event EventHandler<TilesQueuedStateInvalidatedEventArgs> TilesQueuedStateInvalidated;
        event EventHandler<TileChangedEventArgs> TileChanged;
        event EventHandler CurrentLayerChanged;
        event EventHandler<ChannelGroupPropertyChangedEventArgs> ChannelGroupPropertyChanged;
        event EventHandler<ChannelPropertyChangedEventArgs> ChannelPropertyChanged;

        /// <summary>Holds back the added and removed events of the layer until released.</summary>
        void SuspendEventsForLayer(ILayer layer);
        void ReleaseEventsForLayer(ILayer layer);
        void SignalLayerMoved(ILayerGroup oldParent, ILayer layer);
        /// <summary>Raised before the current project changes.</summary>
        event EventHandler ProjectChanging;
        event EventHandler<SelectedItemChangedEventArgs> LayerTreeSelectedItemChanged;
        event EventHandler<GroupRemovedEventArgs> GroupRemoved;
        event EventHandler<HolderChangedEventArgs> HolderChanged;
    }

    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }
        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;
        void SaveProject(bool autoSave, bool showProgress);
        event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;
        event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;
        /// <summary>Makes a project in a new folder named projectName under projectLocation (a new Guid for an empty one).</summary>
        PerseusProject NewProject(string projectName, string description, string projectLocation, Guid guid, bool openProject, bool addToProjectHistory);
        void SaveProject(PerseusProject project, bool saveToFile, bool updateLastSave);
    }

    /// <summary>A project the host has opened.</summary>
    public class ProjectInfo
    {
        public ProjectInfo(Guid guid, string displayName)
        {
            Guid = guid;
            DisplayName = displayName;
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        public string Description { get; set; }
        public string FileSystemLocation { get; set; }

        /// <summary>Equal when the Guids are, so a lookup by a new record finds the stored one.</summary>
        public override bool Equals(object obj) => obj is ProjectInfo other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>The projects the host has opened, latest first.</summary>
    public interface IProjectHistory
    {
        ObservableCollection<ProjectInfo> Projects { get; }
    }

    public interface IConfigurationService
    {
        /// <summary>The folder of the program's settings.</summary>
        string AppDataDir { get; }
        /// <summary>The folder of the user's own files.</summary>
        string AppDataFullPath { get; }
        Version Version { get; }
        T GetSettings<T>();
        void SaveSettings();
    }

    public interface IStitchManager
    {
        void ClearStitchingDataStore(TileLayer tileLayer, string projectPath);
        void StopRegistration(TileLayer tileLayer);
        event EventHandler<StateChangedEventArgs> StateChanged;
        /// <summary>Raised with the plug-in SDK's arguments, which the stitching service hands on.</summary>
        event EventHandler<Maps.Plugins.Interfaces.Services.StitchingCompletedEventArgs> StitchingCompleted;
        /// <summary>The layer's stitching data, or null when it has none.</summary>
        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectPath);
        /// <summary>The layer's stitching data; with create, made (empty) when it has none.</summary>
        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectPath, bool create);
        System.Drawing.Size GetStitchedSize(TileLayer tileLayer);
        bool CanStitchToTiff(int width, int height, int bitsPerPixel);
    }

    public interface IImagePyramidCreator : IDisposable
    {
        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
        void Run();
        event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        void Cancel();
        bool Cancelled { get; }
        /// <summary>The pyramid's folder.</summary>
        string PyramidLocation { get; }
    }

    public interface IPyramidDataSizeCalculator
    {
        long AcquiredSpace { get; }
        long TotalSpace { get; }
        long SpacePerChannel { get; }
        event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
        void Run();
    }

    public interface IImagePyramidManager
    {
        ImagePyramid Get(Guid layerGuid);
        IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFile, ImagePyramidLayer layer);
        bool RemoveChannelFromPyramidOnDisc(ImagePyramidLayer layer, int channelIndex);
        void RefreshImagePyramidLayer(ImagePyramidLayer layer);
        void ClearPyramid(Guid layerGuid);
        void StopQueuedPyramidUpdates(TileLayer tileLayer);
        IPyramidDataSizeCalculator EstimatePyramidDataSize(TileLayer tileLayer, int? channelsToProcess);
        /// <summary>The layer's pyramid folder in the current project.</summary>
        string GetPyramidLocation(ImagePyramidLayer layer);
        /// <summary>The folder, relative to a pyramid folder, of a time frame, plane and channel.</summary>
        string GetPyramidFolderName(int timeFrame, int plane, int channel);
        string GetPyramidFolderForPyramidLayer(ImagePyramidLayer layer, int timeFrame, int plane, int channel);
        PyramidPreprocessParameters CreatePreprocessParameters(ObservableCollection<ChannelDefinition> channels, ObservableCollection<ChannelGroup> channelGroups,
            IHistogramService histogramService, Action<double> progress);
        /// <summary>
        /// A pyramid of the helper's open image, of the given series (the current one for null).
        /// </summary>
        IImagePyramidCreator CreatePyramidFromImage(ImageFileHelper imageFile, ImagePyramidLayer layer, System.Windows.Media.Matrix transform, PyramidPreprocessParameters multiChannelPreprocessParameters, List<int> seriesIds = null);
        IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer);
        ITileImageProvider GetTileImageProvider(Guid layerGuid);
    }

    /// <summary>The host's histograms, one per channel.</summary>
    public interface IHistogramService
    {
        IHistogram GetOrCreateHistogram(Guid channelGuid);
        void UnregisterHistogram(Guid channelGuid);
        void UnregisterHistogram(ILayer layer);
        void RegisterHistogram(Guid channelGuid, IHistogram histogram);
        /// <summary>Gives the channel of the target project a copy of the channel's histogram.</summary>
        void ExportHistogramToProject(Guid channelGuid, PerseusProject targetProject, Guid targetChannelGuid);
    }

    public interface ITileLayerService
    {
        TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);
        TileLayer CopyGrid(TileLayer tileLayer, ILayerGroup targetGroup, string name, Guid? newPluginGuid);
        AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager annotationManager, ILayerGroup targetGroup, string name,
            Sal.Position position, SizeLength size, Angle rotation, bool hiddenInTreeview, bool expandParent, bool withCenterCrosshairs, bool checkDisplayName);
        void DeleteChannelInTileLayer(TileLayer tileLayer, ChannelDefinition channelDefinition);
        event EventHandler TemplatesChanged;
        event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateAdded;
        event EventHandler<Rendario.EventArgs<TileSetTemplate>> TemplateRemoved;
        /// <summary>A template of the layer's settings, named after it; null when it has none to keep.</summary>
        TileSetTemplate CreateTemplateFromTileLayer(TileLayer tileLayer);
        TileSetTemplate CreateTemplateFromTileLayer(string templateName, TileLayer tileLayer);
        void CopyTileLayerToTemplate(TileLayer tileLayer, TileSetTemplate template);
        IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer tileLayer);
        void AddTemplate(TileSetTemplate template);
        void RemoveTemplate(TileSetTemplate template);
        IEnumerable<TileSetTemplate> Templates { get; }
        TileSetTemplate ActiveTemplate { get; set; }
    }

    /// <summary>The plug-ins the host has loaded.</summary>
    public interface IPluginContainer
    {
        ITileLayerManager GetTileLayerManager(ITileLayer tileLayer);
        /// <summary>The loaded plug-in with this id, or null.</summary>
        IPluginFactory GetPlugin(Guid pluginGuid);
        /// <summary>The loaded plug-in services of type T.</summary>
        System.Collections.Generic.IEnumerable<T> GetServices<T>();
        /// <summary>The plug-in service of type T in use: the first loaded, or null.</summary>
        T GetCurrentService<T>() where T : class;
    }

    public interface IPluginFactory
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
        Version Version { get; }
    }

    public class PluginFactory : IPluginFactory
    {
        public Guid PluginGuid { get; set; }
        public string DisplayName { get; set; }
        public Version Version { get; set; }
    }

    /// <summary>The layer manager as the host uses it.</summary>
    public interface ICoreLayersManagerService
    {
        TileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);
    }
}
