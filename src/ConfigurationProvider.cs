/*
 * Every plugin is identified by a Guid, and each lookup builds a .data path under the per-version
 * app-data folder, the project folder or a layer's metadata folder. A file named after the Guid is
 * preferred, and otherwise a folder name registered for that plugin. The stream methods open
 * FileStreams on those paths and hand them to Serialize or Deserialize, which dispose them. Stream
 * failures are logged and turned into null, and the get methods map a null stream to default(T).
 * The project comes from the constructor or, when that is null, from the project service, and
 * project-relative calls throw NoProjectException without one. Initialize copies files from legacy
 * version folders into the current one, so settings saved by older versions are found.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Exceptions;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Resolves where plugin settings, project data and layer data live on disk, and serializes
    /// them. Store, get and delete calls are serialized on one lock.
    /// </summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// Every stored file uses this extension, and UpgradeIfNeeded uses it as the filter for
        /// legacy files to copy.
        /// </summary>
        private const string extension = ".data";
        private const string PluginDataFolder = "PluginData";
        private readonly string oldAppDataFullPath;
        private readonly PerseusProject project;

        /// <summary>
        /// The store, get and delete methods hold this lock so their disk access through this
        /// instance does not overlap. The public stream getters do not take it.
        /// </summary>
        private object diskAccessLock = new object();
        /// <summary>
        /// Both services are resolved from the service locator on every access, not cached.
        /// </summary>
        IProjectService projectService => MapsServices.GetService<IProjectService>();
        IConfigurationService configurationService => MapsServices.GetService<IConfigurationService>();

        /// <summary>
        /// Folders of older versions whose .data files UpgradeIfNeeded copies forward. Only the
        /// version-and-paths constructor fills it, and providers copied from this one share the
        /// same list object.
        /// </summary>
        private readonly IList<string> legacyVersionAppDataDirs = new List<string>();
        /// <summary>
        /// This default stays when the automation constructor skips the configuration service. The
        /// version folder name is built from its major and minor parts.
        /// </summary>
        private readonly Version appVersion = new Version(2, 5);
        /// <summary>
        /// Maps a plugin Guid to a name used as the fallback file or folder name when nothing named
        /// after the Guid exists yet.
        /// </summary>
        private readonly Dictionary<Guid, string> pluginIds = new Dictionary<Guid, string>();

        public string AppDataDir { get; }
        public string AppDataFullPath { get; }
        public string CurrentVersionAppDataFullPath { get; }

        /// <summary>
        /// With calledFromAutomation true, the configuration service is not consulted. AppDataDir,
        /// AppDataFullPath and CurrentVersionAppDataFullPath then stay null, and appVersion keeps
        /// 2.5. Otherwise, for version 3.1 the current version folder is AppDataDir\3.1.
        /// </summary>
        public ConfigurationProvider(PerseusProject project, bool calledFromAutomation = false)
        {
            this.project = project;
            if (!calledFromAutomation)
            {
                AppDataDir = this.configurationService.AppDataDir;
                AppDataFullPath = this.configurationService.AppDataFullPath;
                appVersion = this.configurationService.Version;
                CurrentVersionAppDataFullPath = Path.Combine(AppDataDir, string.Format("{0}.{1}", appVersion.Major, appVersion.Minor));
            }
        }
        /// <summary>
        /// Copies paths and version from another provider for use with a different project.
        /// srcProvider must be a ConfigurationProvider or the cast throws. The legacy folder list
        /// is shared with the source, while plugin registrations are copied, so later Register
        /// calls on either provider do not affect the other.
        /// </summary>
        public ConfigurationProvider(PerseusProject project, IConfigurationProvider srcProvider)
        {
            this.project = project;
            this.AppDataFullPath = srcProvider.AppDataFullPath;
            this.AppDataDir = srcProvider.AppDataDir;
            var src = (ConfigurationProvider)srcProvider;
            this.legacyVersionAppDataDirs = src.legacyVersionAppDataDirs;
            this.appVersion = src.appVersion;
            this.pluginIds = new Dictionary<Guid, string>(src.pluginIds);
            this.CurrentVersionAppDataFullPath = Path.Combine(AppDataDir, string.Format("{0}.{1}", appVersion.Major, appVersion.Minor));
        }
        /// <summary>
        /// Builds the provider from explicit values without the configuration service. The current
        /// version folder is appDataFullPath combined with Major.Minor of appVersion, and a null
        /// legacy path list leaves the legacy list empty.
        /// </summary>
        public ConfigurationProvider(Version appVersion, string perseusAppDataDir, string appDataFullPath, IEnumerable<string> oldVersionAppDataPaths)
        {
            this.appVersion = appVersion;
            this.AppDataFullPath = perseusAppDataDir;
            this.AppDataDir = appDataFullPath;
            CurrentVersionAppDataFullPath = Path.Combine(appDataFullPath, string.Format("{0}.{1}", appVersion.Major, appVersion.Minor));
            BuildLegacyAppDirs(oldVersionAppDataPaths);
        }

        /// <summary>
        /// Ensures the current version folder exists and pulls in legacy .data files through
        /// UpgradeIfNeeded.
        /// </summary>
        public void Initialize()
        {
            this.UpgradeIfNeeded();
        }

        private void BuildLegacyAppDirs(IEnumerable<string> legacyVersionAppDataPaths)
        {
            if (legacyVersionAppDataPaths != null)
            {
                foreach (string legacyVersionAppDataPath in legacyVersionAppDataPaths)
                {
                    legacyVersionAppDataDirs.Add(legacyVersionAppDataPath);
                }
            }
        }
        public IEnumerable<string> LegacyVersionAppDataDirs { get { return this.legacyVersionAppDataDirs; } }

        /// <summary>
        /// Copies configuration files of previous versions that are not yet present into the current version's folder.
        /// </summary>
        private void UpgradeIfNeeded()
        {
            // A failed create is only logged and does not stop the copy loop below.
            if (Directory.Exists(this.CurrentVersionAppDataFullPath) == false)
            {
                try
                {
                    Directory.CreateDirectory(CurrentVersionAppDataFullPath);
                }
                catch (Exception e)
                {
                    Log.Error("Cannot create settings directory " + this.CurrentVersionAppDataFullPath, e);
                }
            }

            // Legacy folders are visited in list order, and existing files are never overwritten.
            // When two legacy folders hold the same file name, the first one listed wins. Only
            // top-level files are copied, and File.Copy errors are not caught here.
            foreach (string legacyVersionAppDataDir in this.LegacyVersionAppDataDirs)
            {
                if (IsDirectoryReadable(legacyVersionAppDataDir))
                {
                    foreach (string filePath in Directory.EnumerateFiles(legacyVersionAppDataDir, "*" + extension, SearchOption.TopDirectoryOnly))
                    {
                        string newFilePath = Path.Combine(CurrentVersionAppDataFullPath, Path.GetFileNameWithoutExtension(filePath) + extension);
                        if (!File.Exists(newFilePath))
                        {
                            File.Copy(filePath, newFilePath);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decides readability from the folder's ACL rather than by opening it, counting only rules
        /// whose SID is the current user or one of the user's groups. A matching Deny rule carrying
        /// any of Read, ReadAttributes or ReadData returns false at once, whatever Allow rules came
        /// before. Otherwise the folder is readable only if some matching Allow rule carries all
        /// three. A missing folder, or an UnauthorizedAccessException while reading the ACL, also
        /// yields false.
        /// </summary>
        public static bool IsDirectoryReadable(string directoryPath)
        {
            if (Directory.Exists(directoryPath) == false)
            {
                Log.Trace("Cannot upgrade settings for " + directoryPath + ", since directory doest not exist.");
                return false;
            }

            var directoryInfo = new DirectoryInfo(directoryPath);
            AuthorizationRuleCollection accessControlList;
            WindowsIdentity windowsIdentity;
            try
            {
                // Rules are requested as SecurityIdentifier values so they can be compared with
                // the user's SID string and group SIDs.
                accessControlList = directoryInfo.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
                windowsIdentity = WindowsIdentity.GetCurrent();
            }
            catch (UnauthorizedAccessException exc)
            {
                Log.Error("Cannot upgrade settings for " + directoryPath, exc);
                return false;
            }
            using var identity = windowsIdentity; // disposed when the check returns

            var isReadable = false;
            foreach (FileSystemAccessRule rule in accessControlList)
            {
                if (rule.IdentityReference.ToString() == windowsIdentity.User.Value || windowsIdentity.Groups.Contains(rule.IdentityReference))
                {
                    if (rule.FileSystemRights.HasFlag(FileSystemRights.Read) || rule.FileSystemRights.HasFlag(FileSystemRights.ReadAttributes) || rule.FileSystemRights.HasFlag(FileSystemRights.ReadData))
                    {
                        if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            Log.Warning("Cannot upgrade settings for " + directoryPath + ", since user account does have read permission.");
                            return false;
                        }
                    }

                    if (rule.FileSystemRights.HasFlag(FileSystemRights.Read) &&
                        rule.FileSystemRights.HasFlag(FileSystemRights.ReadAttributes) &&
                        rule.FileSystemRights.HasFlag(FileSystemRights.ReadData) &&
                        rule.AccessControlType == AccessControlType.Allow)
                    {
                        isReadable = true;
                    }
                }
            }
            return isReadable;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the Guid is already registered, so each
        /// plugin can register a name only once per provider.
        /// </summary>
        public void Register(Guid pluginGuid, string folderName)
        {
            this.pluginIds.Add(pluginGuid, folderName);
        }

        /// <summary>
        /// The constructor's project wins. Without one, each access asks the project service for
        /// its current project, which can change between calls.
        /// </summary>
        private PerseusProject Project
        {
            get
            {
                return this.project != null ? this.project : this.projectService.CurrentProject;
            }
        }

        /// <summary>
        /// The other Determine methods share this resolution order: the Guid-named file if it
        /// exists, else the registered name, else the Guid-named path so that a new file gets that
        /// name. For example, after Register(g, Foo) with no g.data present, the result is the
        /// version folder's Foo.data.
        /// </summary>
        private string DetermineSettingsPath(Guid pluginGuid)
        {
            string pluginConfigPath = Path.Combine(this.CurrentVersionAppDataFullPath, pluginGuid.ToString() + extension);
            if (FileExists(pluginConfigPath))
            {
                return pluginConfigPath;
            }

            if (this.pluginIds.ContainsKey(pluginGuid))
            {
                return Path.Combine(this.CurrentVersionAppDataFullPath, this.pluginIds[pluginGuid] + extension);
            }
            return pluginConfigPath;
        }
        /// <summary>
        /// A given projectPath replaces the current project's location, so this path can be built
        /// with no project open. The file sits in the layer's MetaDataLocation under that root.
        /// </summary>
        private string DetermineLayerMetaDataPath(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, string projectPath = null)
        {
            string projPath;
            if (projectPath != null)
            {
                projPath = projectPath;
            }
            else
            {
                this.ThrowIfNoProject();
                projPath = this.Project.FileSystemLocation;
            }

            string pluginConfigPath = Path.Combine(projPath, layerPluginInfo.MetaDataLocation, pluginGuid.ToString() + extension);
            if (FileExists(pluginConfigPath))
            {
                return pluginConfigPath;
            }

            if (this.pluginIds.ContainsKey(pluginGuid))
            {
                return Path.Combine(projPath, layerPluginInfo.MetaDataLocation, this.pluginIds[pluginGuid] + extension);
            }
            return pluginConfigPath;
        }

        /// <summary>
        /// A dataGuid selects a file named after it inside the plugin's PluginData folder, which
        /// skips the Guid-or-registered-name check for the file itself. Without a dataGuid, the
        /// plugin's file sits directly in the project folder.
        /// </summary>
        private string DetermineProjectDataPath(Guid pluginGuid, Guid? dataGuid)
        {
            this.ThrowIfNoProject();
            if (dataGuid != null)
            {
                string pluginProjectFolder = GetPluginProjectFolder(Project.FileSystemLocation, pluginGuid);
                return Path.Combine(pluginProjectFolder, dataGuid + extension);
            }

            string pluginConfigPath = Path.Combine(Project.FileSystemLocation, pluginGuid.ToString() + extension);
            if (FileExists(pluginConfigPath))
            {
                return pluginConfigPath;
            }

            if (this.pluginIds.ContainsKey(pluginGuid))
            {
                return Path.Combine(Project.FileSystemLocation, this.pluginIds[pluginGuid] + extension);
            }
            return pluginConfigPath;
        }
        /// <summary>
        /// Any exception from the check is logged and counted as not existing, so path resolution
        /// falls back instead of failing.
        /// </summary>
        private bool FileExists(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    return true;
                }
            }
            catch (Exception err)
            {
                Log.Error("Exception thrown while trying to touch file: " + fullPath, err);

            }
            return false;
        }
        private bool DirectoryExists(string fullPath)
        {
            try
            {
                if (Directory.Exists(fullPath))
                {
                    return true;
                }
            }
            catch (Exception err)
            {
                Log.Error("Exception thrown while trying to touch folder: " + fullPath, err);

            }
            return false;
        }

        private void ThrowIfNoProject()
        {
            if (this.Project == null)
            {
                throw new NoProjectException();
            }
        }

        /// <summary>
        /// Opens with OpenOrCreate, so asking for settings that were never stored creates an empty
        /// file at the resolved path.
        /// </summary>
        public Stream GetSettingsStream(Guid pluginGuid)
        {
            return GetSettingsStream(pluginGuid, FileMode.OpenOrCreate);
        }
        /// <summary>
        /// The folder is created first so that FileStream does not fail on a missing directory. Any
        /// error is logged and returns null, so callers must handle a null stream.
        /// </summary>
        private Stream GetSettingsStream(Guid pluginGuid, FileMode mode)
        {
            try
            {
                string path = DetermineSettingsPath(pluginGuid);
                var directory = Path.GetDirectoryName(path);
                Directory.CreateDirectory(directory);
                return new FileStream(path, mode);
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown when trying to create settings stream", ex);
                return null;
            }
        }

        public Stream GetProjectDataStream(Guid pluginGuid)
        {
            return GetProjectDataStream(pluginGuid, null, FileMode.OpenOrCreate);
        }
        /// <summary>
        /// A missing project also ends up here as a logged error and a null stream, because
        /// ThrowIfNoProject runs inside the try.
        /// </summary>
        private Stream GetProjectDataStream(Guid pluginGuid, Guid? dataGuid, FileMode mode)
        {
            try
            {
                string path = DetermineProjectDataPath(pluginGuid, dataGuid);
                var directory = Path.GetDirectoryName(path);
                Directory.CreateDirectory(directory);
                return new FileStream(path, mode);
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown when trying to create project data stream", ex);
                return null;
            }
        }

        public Stream GetLayerDataStream(Guid pluginGuid, ILayerPluginInfo layerPluginInfo)
        {
            // Open mode means a missing layer file yields null rather than an empty file.
            return GetLayerDataStream(pluginGuid, layerPluginInfo, FileMode.Open);
        }

        private Stream GetLayerDataStream(Guid pluginGuid, ILayerPluginInfo pluginInfo, FileMode mode)
        {
            try
            {
                string path = DetermineLayerMetaDataPath(pluginGuid, pluginInfo);
                // Modes that need an existing file return null when it is absent. Create-style
                // modes make the folder and then the file.
                switch (mode)
                {
                    case FileMode.Open:
                    case FileMode.Append:
                    case FileMode.Truncate:
                        // Simply return null if file does not exist, no need to create an empty one.
                        if (File.Exists(path))
                        {
                            return new FileStream(path, mode);
                        }
                        return null;
                    default:
                        var directory = Path.GetDirectoryName(path);
                        Directory.CreateDirectory(directory);
                        return new FileStream(path, mode);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception thrown when trying to create layer data stream", ex);
                return null;
            }
        }

        /// <summary>
        /// FileMode.Create truncates any existing file. Settings are written human-readable, unlike
        /// project and layer data.
        /// </summary>
        public void StoreSettings(Guid pluginGuid, object data)
        {
            lock (diskAccessLock)
            {
                this.Serialize(this.GetSettingsStream(pluginGuid, FileMode.Create), data, humanReadable: true);
            }
        }

        public void StoreProjectData(Guid pluginGuid, Guid dataGuid, object data)
        {
            lock (diskAccessLock)
            {
                this.Serialize(this.GetProjectDataStream(pluginGuid, dataGuid, FileMode.Create), data);
            }
        }
        public void StoreProjectData(Guid pluginGuid, object data)
        {
            lock (diskAccessLock)
            {
                this.Serialize(this.GetProjectDataStream(pluginGuid, null, FileMode.Create), data);
            }
        }

        public void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, object data)
        {
            lock (diskAccessLock)
            {
                this.Serialize(this.GetLayerDataStream(pluginGuid, layerPluginInfo, FileMode.Create), data);
            }
        }

        /// <summary>
        /// Builds the stream directly instead of through GetLayerDataStream. IO errors therefore
        /// reach the caller rather than being logged and swallowed, and no open project is needed.
        /// </summary>
        public void StoreLayerData(Guid pluginGuid, string projectPath, ILayerPluginInfo layerPluginInfo, object data)
        {
            lock (diskAccessLock)
            {
                string path = DetermineLayerMetaDataPath(pluginGuid, layerPluginInfo, projectPath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = new FileStream(path, FileMode.Create))
                {
                    this.Serialize(stream, data);
                }
            }
        }
        /// <summary>
        /// Reading goes through OpenOrCreate, so missing settings leave an empty file behind.
        /// default(T) is returned only when the stream could not be opened.
        /// </summary>
        public T GetSettings<T>(Guid pluginGuid, DataContractResolver resolver = null, IDataContractSurrogate dataContractSurrogate = null)
        {
            lock (diskAccessLock)
            {
                Stream configurationStream = this.GetSettingsStream(pluginGuid);
                if (configurationStream == null)
                {
                    return default(T);
                }
                return this.Deserialize<T>(configurationStream, resolver, dataContractSurrogate);
            }
        }
        public T GetProjectData<T>(Guid pluginGuid, DataContractResolver resolver)
        {
            lock (diskAccessLock)
            {
                Stream configurationStream = GetProjectDataStream(pluginGuid);
                if (configurationStream == null)
                {
                    return default(T);
                }
                return this.Deserialize<T>(configurationStream, resolver);
            }
        }

        /// <summary>
        /// Opens with FileMode.Open, so a missing data file gives a null stream and a default(T)
        /// result without creating a file.
        /// </summary>
        public T GetProjectData<T>(Guid pluginGuid, Guid dataGuid)
        {
            lock (diskAccessLock)
            {
                Stream configurationStream = GetProjectDataStream(pluginGuid, dataGuid, FileMode.Open);
                if (configurationStream == null)
                {
                    return default(T);
                }
                return this.Deserialize<T>(configurationStream);
            }
        }

        public T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, DataContractResolver dataContractResolver)
        {
            lock (diskAccessLock)
            {
                Stream stream = GetLayerDataStream(pluginGuid, layerPluginInfo);
                if (stream == null)
                {
                    return default(T);
                }
                return this.Deserialize<T>(stream, dataContractResolver);
            }
        }

        public string GetPluginProjectFolder(Guid pluginGuid)
        {
            this.ThrowIfNoProject();
            return GetPluginProjectFolder(Project.FileSystemLocation, pluginGuid);
        }

        /// <summary>
        /// Prefers PluginData\&lt;Guid&gt; if that folder exists, then PluginData\&lt;registered
        /// name&gt;, else the Guid path for a folder not yet created. The folder itself is not
        /// created here.
        /// </summary>
        public string GetPluginProjectFolder(string projectFileSystemLocation, Guid pluginGuid)
        {
            string pluginProjFolder = Path.Combine(projectFileSystemLocation, PluginDataFolder);
            string pluginPath = Path.Combine(pluginProjFolder, pluginGuid.ToString());
            if (this.DirectoryExists(pluginPath))
            {
                return pluginPath;
            }
            else if (this.pluginIds.ContainsKey(pluginGuid))
            {
                return Path.Combine(pluginProjFolder, this.pluginIds[pluginGuid]);
            }
            return pluginPath;
        }

        public string GetTileLayerDataFolder(ITileLayer layer)
        {
            this.ThrowIfNoProject();
            return this.GetTileLayerDataFolder(Project.FileSystemLocation, layer);
        }

        public string GetTileLayerDataFolder(string projectPath, ITileLayer layer)
        {
            var tileLayer = layer.GetTileLayerForAdapter();
            return tileLayer.GetTilesLocation(projectPath);
        }

        public string GetImageLayerDataFolder(IImageLayer layer)
        {
            this.ThrowIfNoProject();
            return GetImageLayerDataFolder(Project.FileSystemLocation, layer);
        }

        /// <summary>
        /// Path.Combine returns the layer path unchanged when it is rooted, so an absolute image
        /// path ignores projectPath.
        /// </summary>
        public string GetImageLayerDataFolder(string projectPath, IImageLayer layer)
        {
            return Path.Combine(projectPath, layer.ProjectFileSystemPath);
        }

        public string GetLayerMetaDataFolder(ILayerPluginInfo layer)
        {
            this.ThrowIfNoProject();
            return GetLayerMetaDataFolder(Project.FileSystemLocation, layer);
        }

        public string GetLayerMetaDataFolder(string projectPath, ILayerPluginInfo layer)
        {
            return Path.Combine(projectPath, layer.MetaDataLocation);
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it after reading. The resolver and surrogate
        /// are passed through to the serializer.
        /// </summary>
        private T Deserialize<T>(Stream s, DataContractResolver resolver = null, IDataContractSurrogate dataContractSurrogate = null)
        {
            using (s)
            {
                return Common.Utils.DataContractSerializer.DeserializeWithBinaryFallback<T>(s, resolver, null, dataContractSurrogate);
            }
        }

        /// <summary>
        /// Also disposes the stream it is given, which is why the store methods pass freshly opened
        /// streams inline.
        /// </summary>
        private void Serialize(Stream s, object data, bool humanReadable = false)
        {
            using (s)
            {
                Common.Utils.DataContractSerializer.Serialize(s, data, humanReadable);
            }
        }

        /// <summary>
        /// Resolves the path through the current project, so NoProjectException is thrown when none
        /// is open. A missing file is ignored.
        /// </summary>
        public void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo)
        {
            lock (diskAccessLock)
            {
                string path = this.DetermineLayerMetaDataPath(pluginGuid, layerPluginInfo);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }

        public void DeleteProjectData(Guid pluginGuid)
        {
            lock (diskAccessLock)
            {
                this.DeleteProjectDataInternal(pluginGuid, null);
            }
        }
        public void DeleteProjectData(Guid pluginGuid, Guid dataGuid)
        {
            lock (diskAccessLock)
            {
                this.DeleteProjectDataInternal(pluginGuid, dataGuid);
            }
        }

        /// <summary>
        /// Both public overloads call this with the lock already held. A missing file is ignored.
        /// </summary>
        private void DeleteProjectDataInternal(Guid pluginGuid, Guid? dataGuid)
        {
            string path = this.DetermineProjectDataPath(pluginGuid, dataGuid);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Once the Guid-named file is deleted, later lookups fall back to the registered name, if
        /// there is one.
        /// </summary>
        public void DeleteSettings(Guid pluginGuid)
        {
            lock (diskAccessLock)
            {
                string path = this.DetermineSettingsPath(pluginGuid);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
