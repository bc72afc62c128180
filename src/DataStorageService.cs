/*
 * Copies files or whole folders into a StoredData folder under a layer's metadata location inside
 * the loaded project, and reports where each copy landed. Each store call requires a loaded
 * project and resolves the layer from its guid, where an empty guid means no layer. It then builds
 * the data folder path both relative to the project and absolute on disk, creates the folder if
 * needed, and copies. The returned DataStoredResult carries both paths, and DataStored is raised
 * with the same result on a separate task. DeleteFileFromLayer takes a project-relative path such
 * as a result's PathInProject.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Exceptions;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Threading.Tasks;
using EventArgs = Rendario.Applications.Perseus.Base.Types.EventArgs<Maps.Plugins.Interfaces.Services.IDataStoreResult>;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;

namespace Maps.Plugins.Services
{
    public class DataStorageService : IDataStorageService
    {
        /// <summary>
        /// Resolved through MapsServices on every access instead of being stored, so no service is
        /// needed at construction time.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private IFileIOWrapperService fileIOService => MapsServices.GetService<IFileIOWrapperService>();

        const string DataFolder = "StoredData";

        public DataStorageService()
        {

        }


        public event EventHandler<EventArgs> DataStored;

        

        /// <summary>
        /// Stores at project level, because Guid.Empty makes FindLayer return null. overWrite
        /// defaults to true here but to false in StoreFileForLayer.
        /// </summary>
        public IDataStoreResult StoreFile(string sourceFilePath, IPluginDescriptor pluginDescriptor = null, bool overWrite = true)
        {
            return StoreFileForLayer(sourceFilePath, Guid.Empty, pluginDescriptor, overWrite);
        }

        /// <summary>
        /// Throws NoProjectException when no project is loaded and LayerNotFoundException for an
        /// unknown non-empty guid; neither is caught here.
        /// </summary>
        public IDataStoreResult StoreFileForLayer(string sourceFilePath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null, bool overWrite = false)
        {
            CheckProjectLoaded();

            var layer = FindLayer(layerGuid);

            var folderLocation = System.IO.Path.Combine(PerseusProject.GetMetadataLocation(layer), DataFolder);
            // folderLocation stays relative to the project folder and becomes PathInProject, while
            // this absolute form is used for all disk operations.
            var folderLocationInFileSystem = System.IO.Path.Combine(projectService.CurrentProject.FileSystemLocation, folderLocation);

            //If data folder does not exist, create it
            if (!System.IO.Directory.Exists(folderLocationInFileSystem))
            {
                System.IO.Directory.CreateDirectory(folderLocationInFileSystem);
            }

            //Store the file
            var filePathInProject = System.IO.Path.Combine(folderLocation, System.IO.Path.GetFileName(sourceFilePath));
            var filePathInFileSystem = System.IO.Path.Combine(folderLocationInFileSystem, System.IO.Path.GetFileName(sourceFilePath));
            
            // Target file alreay exists, rename target to be unique
            if (System.IO.File.Exists(filePathInFileSystem))
            {
                // Picks the first free numbered name: if map.tif exists, map(1).tif is tried, then
                // map(2).tif and so on, and both the disk path and the project path switch to it.
                int idx = 1;
                var targetName = System.IO.Path.GetFileNameWithoutExtension(filePathInFileSystem);
                var extension = System.IO.Path.GetExtension(filePathInFileSystem);
                var candidateFilePath = System.IO.Path.Combine(folderLocationInFileSystem, $"{targetName}({idx}){extension}");

                // keep renaming until we have a unique name for the target
                while (System.IO.File.Exists(candidateFilePath))
                {
                    idx++;
                    candidateFilePath = System.IO.Path.Combine(folderLocationInFileSystem, $"{targetName}({idx}){extension}");
                }

                filePathInFileSystem = candidateFilePath;
                filePathInProject = System.IO.Path.Combine(folderLocation, $"{targetName}({idx}){extension}");
            }

            // File.Copy throws IOException when overWrite is false and the target exists; a
            // missing source also throws, after the data folder was already created.
            System.IO.File.Copy(sourceFilePath, filePathInFileSystem, overWrite);

            var result = new DataStoredResult(Adapters.CreateAdapter(layer), filePathInFileSystem, filePathInProject, 
                                              pluginDescriptor);

            // Handlers run on a separate task, possibly after this method returns, and an
            // exception they throw is not passed back to the caller.
            Task.Factory.StartNew(() => OnDataStored(result));

            return result;
        }
        

        public IDataStoreResult StoreFolderForLayer(string sourceFolderPath, Guid layerGuid, IPluginDescriptor pluginDescriptor = null)
        {
            CheckProjectLoaded();

            var layer = FindLayer(layerGuid);

            var folderLocation = System.IO.Path.Combine(PerseusProject.GetMetadataLocation(layer), DataFolder);
            var folderLocationInFileSystem = System.IO.Path.Combine(projectService.CurrentProject.FileSystemLocation, folderLocation);

            //If data folder does not exist, create it
            if (!System.IO.Directory.Exists(folderLocationInFileSystem))
            {
                System.IO.Directory.CreateDirectory(folderLocationInFileSystem);
            }

            //Store the file
            var folderPathInProject = System.IO.Path.Combine(folderLocation, System.IO.Path.GetFileName(sourceFolderPath));
            // No unique renaming is done for folders, and a source path ending in a separator
            // gives an empty name, so the copy targets the StoredData folder itself.
            var folderPathInFileSystem = System.IO.Path.Combine(folderLocationInFileSystem, System.IO.Path.GetFileName(sourceFolderPath));
            
            fileIOService.CopyDirectory(sourceFolderPath, folderPathInFileSystem);
            

            var result = new DataStoredResult(Adapters.CreateAdapter(layer), folderPathInFileSystem, folderPathInProject, pluginDescriptor);

            Task.Factory.StartNew(() => OnDataStored(result));

            return result;
        }

        public bool DeleteFileFromLayer(Guid layerGuid, string pathInProject)
        {
            CheckProjectLoaded();

            var layer = FindLayer(layerGuid);
            // An empty guid yields no layer, so the call returns false without deleting anything;
            // an unknown guid throws from FindLayer instead.
            if (layer == null)
                return false;

            string fullpath = System.IO.Path.Combine(projectService.CurrentProject.FileSystemLocation, pathInProject);

            try
            {
                // File.Delete does not throw for a missing file, so a path that no longer exists
                // still returns true.
                System.IO.File.Delete(fullpath);
            }
            catch (Exception generalException)
            {
                Log.Error("Cannot delete file: " + fullpath, generalException);

                return false;
            }

            return true;
        }


        private void OnDataStored(DataStoredResult result)
        {
            DataStored?.Invoke(this, new EventArgs(result));
        }


        private void CheckProjectLoaded()
        {
            if (projectService.CurrentProject == null)
                throw new NoProjectException();
        }

        /// <summary>
        /// Looks only for the base file name inside the layer's data folder, so a copy stored under
        /// a numbered name such as map(1).tif is not matched.
        /// </summary>
        public bool FileExistsInMetadata(string path, Guid layerGuid)
        {
            var layer = FindLayer(layerGuid);
            var folderLocation = System.IO.Path.Combine(PerseusProject.GetMetadataLocation(layer), DataFolder);
            var fileName = System.IO.Path.GetFileName(path);

            if (System.IO.File.Exists(System.IO.Path.Combine(projectService.CurrentProject.FileSystemLocation, folderLocation, fileName)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Guid.Empty maps to a null layer, which callers pass on as the project-level case; any
        /// other guid must exist in the current project.
        /// </summary>
        private ILayer FindLayer(Guid layerGuid)
        {
            ILayer layer = null;

            if (layerGuid != Guid.Empty)
            {
                layer = projectService.CurrentProject.FindLayer(layerGuid);

                if (layer == null)
                    throw new LayerNotFoundException(layerGuid);
            }

            return layer;
        }


    }
}
