// Stand-in for the plug-in SDK's project-side service contracts (Maps.Plugins.Interfaces.Services):
// recent and current project, auto-save, plug-in data files, stored files, per-layer background
// tasks and viewer drawing suspension.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProjectInfo
    {
        string Description { get; }
        string DisplayName { get; }
        Guid Guid { get; }
        string FileSystemLocation { get; }
    }

    public class ProjectEventArgs : EventArgs
    {
        public ProjectEventArgs(IProject project) { Project = project; }

        public IProject Project { get; }
    }

    public interface IProjectManagerService
    {
        event EventHandler<ProjectEventArgs> CurrentProjectChanged;
        event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;
        ReadOnlyObservableCollection<IProjectInfo> Projects { get; }
        ObservableCollection<IProjectInfo> SelectedProjects { get; }
        IProject CurrentProject { get; }
    }

    public interface IProjectAutoSaveService : IDisposable
    {
        /// <summary>Auto-save stops until every returned handle is disposed.</summary>
        IDisposable SuspendProjectAutoSave(string descriptionWhy);
    }

    public interface IConfigurationProvider
    {
        string AppDataDir { get; }
        string AppDataFullPath { get; }
        string CurrentVersionAppDataFullPath { get; }
        void Register(Guid pluginGuid, string folderName);
        Stream GetSettingsStream(Guid pluginGuid);
        Stream GetProjectDataStream(Guid pluginGuid);
        Stream GetLayerDataStream(Guid pluginGuid, ILayerPluginInfo layerPluginInfo);
        void StoreSettings(Guid pluginGuid, object data);
        void StoreProjectData(Guid pluginGuid, Guid dataGuid, object data);
        void StoreProjectData(Guid pluginGuid, object data);
        void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, object data);
        void StoreLayerData(Guid pluginGuid, string projectPath, ILayerPluginInfo layerPluginInfo, object data);
        T GetSettings<T>(Guid pluginGuid, DataContractResolver resolver = null, IDataContractSurrogate dataContractSurrogate = null);
        T GetProjectData<T>(Guid pluginGuid, DataContractResolver resolver);
        T GetProjectData<T>(Guid pluginGuid, Guid dataGuid);
        T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, DataContractResolver dataContractResolver = null);
        string GetPluginProjectFolder(Guid pluginGuid);
        string GetPluginProjectFolder(string projectFileSystemLocation, Guid pluginGuid);
        string GetTileLayerDataFolder(ITileLayer layer);
        string GetTileLayerDataFolder(string projectPath, ITileLayer layer);
        string GetImageLayerDataFolder(IImageLayer layer);
        string GetImageLayerDataFolder(string projectPath, IImageLayer layer);
        string GetLayerMetaDataFolder(ILayerPluginInfo layer);
        string GetLayerMetaDataFolder(string projectPath, ILayerPluginInfo layer);
        void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo);
        void DeleteProjectData(Guid pluginGuid);
        void DeleteProjectData(Guid pluginGuid, Guid dataGuid);
        void DeleteSettings(Guid pluginGuid);
    }

    public interface IDataStoreResult
    {
        string FullPath { get; }
        string PathInProject { get; }
        ILayer Layer { get; }
        IPluginDescriptor PluginDescriptor { get; }
    }

    public interface IDataStorageService
    {
        event EventHandler<EventArgs<IDataStoreResult>> DataStored;
        IDataStoreResult StoreFile(string sourceFilePath, IPluginDescriptor pluginDescriptor = null, bool overWrite = true);
        IDataStoreResult StoreFileForLayer(string sourceFilePath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null, bool overWrite = false);
        IDataStoreResult StoreFolderForLayer(string sourceFolderPath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null);
        bool DeleteFileFromLayer(Guid layerGuid, string pathInProject);
        bool FileExistsInMetadata(string path, Guid layerGuid);
    }

    public interface IJobTaskService
    {
        IJobTask CreateTask();
        void AddBackgroundLayerTask(ILayer layer, IJobTask task);
        IList<IJobTask> GetBackgroundLayerTasks(ILayer layer);
        void RemoveBackgroundTask(IJobTask task);
    }

    public interface IViewerSuspendService
    {
        /// <summary>Called by the host with the viewer it shows.</summary>
        void SetViewer(IViewer newViewer);
        IDisposable SuspendDrawing(string actionRequestingLock);
    }
}
