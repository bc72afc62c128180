/*
 * Moves acquired image files into the current project's folders, records them on tile layers, and
 * builds image pyramids for navigation images, snapshots and preview tiles, adding the resulting
 * layers to the project. Every project lookup goes through projectService, which resolves
 * whichever project is current at the moment of each call. Pyramid work blocks the calling thread
 * until the pyramid creator reports Finished. The layer is then queued on the dispatcher, where
 * AddLayerToProject inserts it into its group under a lock on the project object. Initialize must
 * run before tiles are acquired or layers are added, because it supplies the tile lock service and
 * the selection handler that those paths use. Tile images are read back as streams, bitmaps or
 * paths. The saved navigation alignment lives in the navigation settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Extensions;
using Maps.Common.ImageAnalysis;
using Maps.Common.Pyramid;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Various;
using Maps.Plugins.Data;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using CommonServices=Maps.Common.Services.MapsServices;
using ILayer=Rendario.Applications.Perseus.Project.ILayer;
using ILayerGroup=Rendario.Applications.Perseus.Project.ILayerGroup;
using IVisibleLayer=Rendario.Applications.Perseus.Project.IVisibleLayer;
using IHistogramService=Rendario.Applications.Perseus.Interfaces.IHistogramService;
using ImageFormat=System.Drawing.Imaging.ImageFormat;

namespace Maps.Plugins.Services {
        /// <summary>
        /// Implements IImageDataService
        /// </summary>
        public class ImageDataService : IImageDataService, IImageNameGenerator{
        /// <summary>
        /// Raised by TileFinished after the tile's InProgress flag is cleared; it carries only the
        /// layer guid, row and column.
        /// </summary>
        public event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionFinished;
        /// <summary>
        /// Raised by the main TileAcquired overload once the file is in place, carrying plane,
        /// channel, time frame and the final tile path.
        /// </summary>
        public event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;

        #region Private Members
        /// <summary>
        /// Stays null until Initialize runs; AddLayerToProject uses it to select a layer after
        /// inserting it.
        /// </summary>
        private ISelectionServiceHandler selectionServiceHandler;
        private readonly IConfigurationService configurationService;
        private readonly IDispatcherService dispatcherService;
        /// <summary>
        /// Resolved from the service locator on every access rather than cached; projectService
        /// below works the same way.
        /// </summary>
        private IHistogramService histogramService {
            get { return CommonServices.GetService<IHistogramService>(); }
        }
        private IProjectService projectService {
            get { return CommonServices.GetService<IProjectService>(); }
        }
        /// <summary>
        /// Filled by Initialize; TileAcquired indexes it by layer guid and tile position to get a
        /// per-tile exclusive lock.
        /// </summary>
        private ILayerTileLockService tileLockService;
        private readonly IImagePyramidManager imagePyramidManager;
        private readonly ImageDataSimulator imageDataSimulator;
        /// <summary>
        /// Read once in the constructor from the TileNameWithChannelSuffix app setting. When it is
        /// true, TileAcquired adds channel names to the tile file name.
        /// </summary>
        internal readonly bool withChannelSuffix;
        /// <summary>
        /// Appended to the caller's prefix after a space, so the prefix "Area1" asks for the name
        /// "Area1 Snapshot" before it is made unique.
        /// </summary>
        private const string DefaultSnapshotLayerName = "Snapshot";
        #endregion

        /// <summary>
        /// The configuration and dispatcher services are resolved here, while the selection handler
        /// and tile lock service wait for Initialize.
        /// </summary>
        public ImageDataService(IImagePyramidManager imagePyramidManager)
        {
            this.imagePyramidManager = imagePyramidManager;
            imageDataSimulator = new ImageDataSimulator();
            configurationService = CommonServices.GetService<IConfigurationService>();
            dispatcherService = CommonServices.GetService<IDispatcherService>();
            
            // Convert.ToBoolean turns a missing setting (a null string) into false. Text that is
            // not a boolean throws, is logged here, and leaves the field false.
            try
            {
                withChannelSuffix = Convert.ToBoolean(ConfigurationManager.AppSettings["TileNameWithChannelSuffix"]);
            }
            catch (Exception ex)
            {
                Log.Error("Could not retrieve value for TileNameWithChannelSuffix configuration options.", ex, Log.CurrentLocation());
            }
        }

        #region IImageDataService

        /// <summary>
        /// Must be called before TileAcquired or any path that adds a layer. Until then
        /// tileLockService and selectionServiceHandler are null.
        /// </summary>
        public void Initialize() {
            selectionServiceHandler = CommonServices.GetService<ISelectionServiceHandler>();
            tileLockService = CommonServices.GetService<ILayerTileLockService>();
            imageDataSimulator.Initialize(null, null, null, null);
        }

        /// <summary>
        /// Both overloads delegate to FilenameBuilder. The shorter one passes null as pluginInfo,
        /// so only the tile indices and extension shape the name.
        /// </summary>
        public string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string pluginInfo, string extension)
        {
            return FilenameBuilder.GetTileFilename(row, column, plane, channel, timeFrame, pluginInfo,extension);
        }

        public string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string extension)
        {
            return FilenameBuilder.GetTileFilename(row, column, plane, channel, timeFrame, null, extension);
        }

        /// <summary>
        /// Splits a name built by GetTileFilename back into its raw part, plugin info and
        /// extension.
        /// </summary>
        public void SplitTileFilename(string filename, out string rawFilename, out string pluginInfo, out string extension)
        {
            FilenameBuilder.SplitTileFilename(filename, out rawFilename, out pluginInfo, out extension);
        }

        /// <summary>
        /// Places a raw image file under the tile layer's raw data location, using the standard
        /// tile file name and keeping the source file's extension. Unlike TileAcquired, it does not
        /// check the image, take the tile lock, change tile state or raise an event.
        /// </summary>
        public void AddRawImage(string fullRawImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource)
        {
            ILayer layer = projectService.CurrentProject.FindLayer(tileLayerGuid); // Returns null if not found
            var tileLayer = layer as TileLayer;
            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            // Rows and columns are zero-based. On a layer with 3 rows and 4 columns, row 3 or
            // column 4 is rejected, as is any negative index.
            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var extension = Path.GetExtension(fullRawImagePath);
            // Figure out where the file needs to go.
            var projectPath = tileLayer.GetRawDataLocation(projectService.CurrentProject.FileSystemLocation);
            var filename = GetTileFilename(row, column, plane, channel, timeFrame, extension);
            var outputFilePath = Path.Combine(projectPath, filename);
            var outputDir = Path.GetDirectoryName(outputFilePath);
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }
        
            // Delete existing file.
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // Move the file to the project's image file folder.
            if(keepSource)
            {
                File.Copy(fullRawImagePath, outputFilePath);
            }
            else
            {
                File.Move(fullRawImagePath, outputFilePath);
            }
            Log.Info("Stored raw image for tile [" + row + "," + column + "," + plane + ":"+ channel + "," + timeFrame + "] as " + outputFilePath, Log.CurrentLocation());
        }

        #region AddNavigationImageToProject

        /// <summary>
        /// Public entry points that pass straight to AddNavigationImage. The two-argument overload
        /// leaves the stage position and both field widths unset.
        /// </summary>
        public void AddNavigationImageToProject(string fullImagePath, string displayName, Position position, Length horizontalFieldWidth, Length verticalFieldWidth)
        {
            AddNavigationImage(fullImagePath, displayName, position, horizontalFieldWidth, verticalFieldWidth);
        }

        public void AddNavigationImageToProject(string fullImagePath, string displayName)
        {
            AddNavigationImage(fullImagePath, displayName);
        }

        /// <summary>
        /// Returns quietly when no project is open. Otherwise it builds a camera-snapshot layer and
        /// applies whichever placement values were given. It then creates the layer's pyramid
        /// synchronously on the calling thread and queues the layer to be added to the current
        /// layer group.
        /// </summary>
        private void AddNavigationImage(string fullImagePath, string displayName, Position? position = null, Length? hfw = null, Length? vfw = null)
        {
            if (projectService.CurrentProject != null)
            {
                var imageLayer = new LargeImageLayer(fullImagePath)
                {
                    DisplayName = displayName,
                    Source = LargeImageLayer.ImageSource.CameraSnapshot
                };
                var navSettings = configurationService.GetSettings<INavigationSettings>();
                var navigationAlignment = navSettings.NavigationImageAlignment;
                if (position != null)
                {
                    imageLayer.StagePosition = position.Value.ToSal();
                }
                if (hfw.HasValue)
                {
                    imageLayer.HorizontalFieldWidth = hfw.Value.ToRendarioType();
                }
                if (vfw.HasValue)
                {
                    imageLayer.VerticalFieldWidth = vfw.Value.ToRendarioType();
                }

                // The layer counts as aligned only when both a position and a horizontal width
                // were supplied; the vertical width is optional for this.
                if (position != null && hfw != null)
                {
                    imageLayer.IsAligned = true;
                }


                // Any alignment saved by SaveNavigationImageAlignment is copied into every new
                // navigation image's transform history.
                if (navigationAlignment != null)
                {
                    navigationAlignment.CopyTo(imageLayer.TransformHistory);
                }

                try
                {
                    // The project object stays locked for the whole pyramid build.
                    // AddLayerToProject takes the same lock on the dispatcher, but
                    // InvokeAddLayerToProject only queues that call, so the insertion waits until
                    // this block exits.
                    lock (projectService.CurrentProject)
                    {
                        var targetGroup = projectService.CurrentProject.GetCurrentLayerGroup();
                        // The name is made unique within the target group before the pyramid is
                        // created from the layer.
                        projectService.CurrentProject.AssignUniqueLayerName(targetGroup, imageLayer, true);
                        var pyramidCreator = imagePyramidManager.CreatePyramidFromLargeImage(imageLayer);
                        var finishedEvent = new ManualResetEvent(false);
                        Exception pyramidError = null;
                        // The handler is attached before Run so that a Finished raised during Run
                        // is not missed. It records any exception the creator reports.
                        pyramidCreator.Finished += (sender, args) =>
                                                       {
                                                           pyramidError = args.Exception;
                                                           finishedEvent.Set();
                                                       };
                        pyramidCreator.Run();
                        // Blocks until the pyramid creator raises Finished. The image content is
                        // unloaded only after that, and the layer is handed to the dispatcher
                        // last; a pyramid that failed is thrown instead.
                        finishedEvent.WaitOne();
                        if (pyramidError != null)
                        {
                            // ExceptionDispatchInfo rethrows the pyramid's own exception with its
                            // original stack trace. The catch below then cleans up.
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pyramidError).Throw();
                        }
                        imageLayer.UnloadImageContent();
                        InvokeAddLayerToProject(targetGroup, imageLayer, false);
                    }

                }
                catch
                {
                    // Delete to not leave garbage behind.
                    var fileLayerLocation = Path.Combine(projectService.CurrentProject.FileSystemLocation, imageLayer.ProjectFileSystemPath);
                    imageLayer = null; // Must release file
                    // The layer's folder inside the project is removed recursively, then the
                    // original exception is rethrown to the caller.
                    if (Directory.Exists(fileLayerLocation))
                    {
                        Directory.Delete(fileLayerLocation, true);
                    }
                    throw;
                }
            }
        }

        #endregion

        
        /// <summary>
        /// Uses the descriptor's PrefixGroup as the layer name prefix.
        /// </summary>
        public FovRectangle AddSnapshotToProject(string fullImagePath, ImageGroupDescriptor groupDescriptor, Position stagePosition, Length hfw, Angle? rotation = default(Angle?), bool addAsBackground = false)
        {
            return AddSnapshotToProject(fullImagePath, groupDescriptor.PrefixGroup, stagePosition, hfw, rotation, addAsBackground);
        }

        /// <summary>
        /// Returns an empty FovRectangle when no project is open. Otherwise the layer goes into the
        /// current layer group, and its data file is the unique layer name plus ".tiff". For a name
        /// that comes back unchanged as "Area1 Snapshot", the file is "Area1 Snapshot.tiff". The
        /// result is the new layer's visible bounds.
        /// </summary>
        public FovRectangle AddSnapshotToProject(string fullImagePath, string prefixSnapshotLayerName, Position stagePosition, Length hfw, Angle? rotation = default(Angle?), bool addAsBackground = false)
            {
            if (projectService.CurrentProject != null)
            {
                var activeLayerGroup = projectService.CurrentProject.GetCurrentLayerGroup();
                var layerName = projectService.CurrentProject.GetUniqueLayerName(activeLayerGroup, prefixSnapshotLayerName + " " + DefaultSnapshotLayerName, true, null);
                var imageDataName = layerName + ".tiff";

                return CreateImagePyramidLayer(activeLayerGroup, layerName, imageDataName, fullImagePath, stagePosition, hfw, rotation, addAsBackground).GetVisibleBounds();
            }
            return new FovRectangle();
        }

        /// <summary>
        /// The layer name is a fresh guid, and the target group is the preview layer of the
        /// project's copy of the tile layer. If the tile layer is not in the project or has no
        /// preview layer, nothing happens. Preview tiles are never inserted as background.
        /// </summary>
        public void AddPreviewTileToProject(string fullImagePath, ITileLayer tileLayer, Position stagePosition, Length hfw, Angle? rotation = default(Angle?))
        {
            if (projectService.CurrentProject != null)
            {
                var layerName = Guid.NewGuid().ToString();
                var imageDataName = layerName + ".tiff";
                var projectTileLayer = projectService.CurrentProject.FindLayer(tileLayer.Guid) as TileLayer;
	            var previewTileLayer = projectTileLayer?.PreviewTileLayer;
	            if (previewTileLayer != null)
                {
                    CreateImagePyramidLayer(previewTileLayer, layerName, imageDataName, fullImagePath, stagePosition, hfw, rotation, false) ;
                }
            }
        }

        /// <summary>
        /// Creates an image pyramid and adds the layer to the current project
        /// </summary>
        /// <param name="targetGroup"></param>
        /// <param name="layerName"></param>
        /// <param name="layerDataName"></param> 
        /// <param name="imageFilePath"></param> 
        /// <param name="stagePosition"></param>
        /// <param name="hfw"></param>
        /// <param name="rotation"></param>
        /// <param name="addAsBackground"> </param>
        /// <returns>the new ImagePyramidLayer</returns>
        private ImagePyramidLayer CreateImagePyramidLayer(ILayerGroup targetGroup, string layerName, string layerDataName, string imageFilePath, Position stagePosition, Length hfw, Angle? rotation = default(Angle?), bool addAsBackground = false)
        {
            // Builds the layer's placement, moves the source image into the project, and creates
            // the pyramid and histogram on a worker task while this thread waits. It then queues
            // the layer for insertion and returns it.
            var imageLayer = new ImagePyramidLayer(layerName, false, imageFilePath);
            projectService.CurrentProject.AssignUniqueLayerName(targetGroup, imageLayer, true);
            imageLayer.StagePosition = stagePosition.ToSal();
            imageLayer.HorizontalFieldWidth = hfw.ToRendarioType();

            // Calculate vertical field width
            using (var imageHelper = new ImageFileHelper(imageFilePath))
            {
                // The vertical width follows the image's aspect ratio. A 2048x1536 image gives a
                // ratio of about 1.333, so a horizontal width of 100 becomes a vertical width of
                // 75.
                var ratio = (double) imageHelper.PixelWidth/imageHelper.PixelHeight;
                imageLayer.VerticalFieldWidth = imageLayer.HorizontalFieldWidth/ratio;
            }

            if (rotation != null)
            {
                imageLayer.LayerRotation = rotation.Value.ToRendarioType();
            }
            imageLayer.IsAligned = true;

            // The destination is the project folder, then the layer's own project path, then the
            // data file name.
            var fullPath = Path.Combine(projectService.CurrentProject.FileSystemLocation, imageLayer.ProjectFileSystemPath, layerDataName);
            // The source is moved, not copied, so the caller's file no longer exists at
            // imageFilePath afterwards. File.Move fails if a file already sits at fullPath.
            if (File.Exists(imageFilePath))
            {
                if(!Directory.Exists(Path.GetDirectoryName(fullPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                }
                File.Move(imageFilePath, fullPath);
                // Only the file name is stored; GetImagePath joins it back onto the project and
                // layer paths.
                imageLayer.OriginalFilename = Path.GetFileName(fullPath);
            }
            else
            {
                throw new FileNotFoundException("Cannot find file while creating image pyramid.", fullPath);
            }

            // The same event is waited on twice, once inside the task and once by the caller. Both
            // waits end together when Finished sets it after CreateHistogram returns, or when the
            // task fails; the failure is kept in error and thrown to the caller.
            var done = new ManualResetEvent(false);
            Exception error = null;
            // The pyramid is built on a task, but the calling thread still blocks on done below
            // until it completes.
            Task.Factory.StartNew(() =>
                                      {
                                          try
                                          {
                                              using (var imageHelper = new ImageFileHelper(fullPath))
                                              {
                                                  // The pyramid is read from the moved copy at
                                                  // fullPath, since the original path no longer
                                                  // exists.
                                                  var pyramidCreator = imagePyramidManager.CreatePyramidFromImage(imageHelper, imageLayer);
                                              
                                                  pyramidCreator.Finished += (sender, args) =>
                                                      {
                                                          try
                                                          {
                                                              error = args.Exception;
                                                              // The histogram is computed inside the Finished
                                                              // handler, before done is set, so neither wait ends
                                                              // until CreateHistogram has returned or failed.
                                                              CreateHistogram(imageLayer);
                                                          }
                                                          catch (Exception exception)
                                                          {
                                                              error = exception;
                                                          }
                                                          done.Set();
                                                  };
                                                  pyramidCreator.Run();
                                                  done.WaitOne(); // Wait for pyramid to have the correct size before finishing.
                                                  // The creator is disposed only after Finished has
                                                  // signalled, and the image helper after that, when
                                                  // the using block ends.
                                                  pyramidCreator.Dispose();
                                              }
                                          }
                                          catch (Exception exception)
                                          {
                                              // The null-coalescing keeps an error already
                                              // recorded by the Finished handler. An exception
                                              // thrown later, for example while disposing, does
                                              // not replace it.
                                              error = error ?? exception;
                                              done.Set();
                                          }
                                      });
            
            done.WaitOne(); // Wait for pyramid to have the correct size before finishing.
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
            // Insertion happens asynchronously on the dispatcher, so the returned layer may not
            // yet be in targetGroup when this method returns.
            InvokeAddLayerToProject(targetGroup, imageLayer, addAsBackground);
            return imageLayer;
        }

        /// <summary>
        /// Returns null unless the guid names an ImagePyramidLayer with a recorded original file.
        /// Otherwise it returns the path that CreateImagePyramidLayer moved the source image to.
        /// </summary>
        public string GetImagePath(Guid imageLayerGuid)
        {
            var imageLayer = projectService.CurrentProject.FindLayer(imageLayerGuid) as ImagePyramidLayer;
            if (imageLayer == null || imageLayer.OriginalFilename == null)
            {
                return null;
            }
            return Path.Combine(projectService.CurrentProject.FileSystemLocation, imageLayer.ProjectFileSystemPath, imageLayer.OriginalFilename);
        }

        /// <summary>
        /// Only layers whose tile provider is a MultiChannelTileImageProvider are handled; any
        /// other provider throws ArgumentException. The new pyramid reuses the source's tile size,
        /// position and size but reads tiles from one channel's folder, using the source provider's
        /// disk pixel format. For time frame 2, plane 5 and channel 1, the folder is
        /// "T002-Z005-CH1" with a "data" subfolder. D1 sets a minimum width, so channel 12 gives
        /// "CH12".
        /// </summary>
        public ImagePyramid CreateSingleChannelPyramid(IImageLayer sourceLayer, int channel, int zPlane, int timeFrame, PerseusBitmapCache tileImageProviderCache)
        {
            var sourcePyramid = imagePyramidManager.Get(sourceLayer.Guid);
            var provider = imagePyramidManager.GetTileImageProvider(sourceLayer.Guid) as MultiChannelTileImageProvider;
            if (provider != null)
            {
                var dataLocationPath = imagePyramidManager.GetPyramidLocation(Adapters.GetLayerForAdapter(sourceLayer) as ImagePyramidLayer);
                var tileImageProvider = new PerseusTileImageProvider(
                    Path.Combine(Path.Combine(dataLocationPath, string.Format("T{0:D3}-Z{1:D3}-CH{2:D1}", timeFrame, zPlane, channel)), "data"),
                    sourcePyramid.TileSize, ImagePyramid.DefaultTilePathTemplate, tileImageProviderCache, false)
                {
                    Format = provider.DiskPixelFormat
                };
                return new ImagePyramid(sourcePyramid.TileSize, sourcePyramid.ImagePos, sourcePyramid.ImageSize, tileImageProvider);
            }
            throw new ArgumentException("Image provider for layer named " + sourceLayer.DisplayName
                                        + " is not handled for channel image generation.");
        }
        
        /// <summary>
        /// Fills the histogram of the layer's first channel definition and blocks until the
        /// calculator signals Finished. The cast requires the layer to be a
        /// MultiChannelVisibleLayer.
        /// </summary>
        private void CreateHistogram(ImagePyramidLayer newLayer) {
            using (ImagePyramidHistogramCalculator calculator = new ImagePyramidHistogramCalculator()) {
                calculator.Initialize(imagePyramidManager.Get(newLayer.Guid), histogramService.GetOrCreateHistogram(((MultiChannelVisibleLayer) newLayer).ChannelDefinitions[0].Guid));
                ManualResetEvent finished = new ManualResetEvent(false);
                calculator.Finished += delegate {
                    finished.Set();
                };
                calculator.Run();
                finished.WaitOne();
            }
        }

        /// <summary>
        /// BeginInvoke only queues the work, so callers return before the layer is actually in the
        /// group.
        /// </summary>
        private void InvokeAddLayerToProject(ILayerGroup targetGroup, ILayer layer, bool addAsBackground) {
            dispatcherService.BeginInvoke(() => AddLayerToProject(targetGroup, layer, addAsBackground));
        }

        /// <summary>
        /// Runs on the dispatcher and does nothing when targetGroup is null. Any exception is
        /// logged and shown in a dialog rather than thrown, because no caller is waiting for the
        /// result.
        /// </summary>
        private void AddLayerToProject(ILayerGroup targetGroup, ILayer layer, bool addAsBackground)
        {
            try
            {
                if (targetGroup != null)
                {
	                lock (projectService.CurrentProject) {
		                if (addAsBackground) {
			                var firstTileLayer = targetGroup.Layers.FirstOrDefault(l => l is TileLayer);
			                // A background layer goes just before the first tile layer. In [A,
			                // Tile1, B] the new layer lands at index 1, giving [A, new, Tile1, B].
			                // With no tile layer in the group, it is appended at the end.
			                var insertPosition = firstTileLayer == null ? targetGroup.Layers.Count : targetGroup.Layers.IndexOf(firstTileLayer);
			                targetGroup.Layers.Insert(insertPosition, layer);
		                } else {
			                targetGroup.Layers.Add(layer);
		                }
	                }

	                // Selection happens only if the project can find the layer after the
	                // insertion.
	                if (projectService.CurrentProject.FindLayer(layer.Guid) != null)
                    {
                        selectionServiceHandler.Select(layer, false);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error("Error adding data to project", exception, Log.CurrentLocation());
                CommonServices.GetService<IDialogService>().ShowUnexpectedError("Error adding data to project", exception, true);
            }
        }
                
        /// <summary>
        /// Marks a tile as in progress after the same checks the other tile methods use: the layer
        /// must exist, the indices must be in range, and the tile slot must not be null.
        /// </summary>
        public void TileStarted(Guid tileLayerGuid, int row, int column)
        {
            ILayer layer = projectService.CurrentProject.FindLayer(tileLayerGuid); // Returns null if not found
            var tileLayer = layer as TileLayer;
            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            // The Tiles array is indexed column first, then row.
            TileData tile = tileLayer.Tiles[column, row];
            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            tile.InProgress = true;
        }

        /// <summary>
        /// Clears InProgress and then raises TileAcquisitionFinished. Validation failures throw
        /// before either happens.
        /// </summary>
        public void TileFinished(Guid tileLayerGuid, int row, int column)
        {
            var tileLayer = projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;
            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            TileData tile = tileLayer.Tiles[column, row];
            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }
            tile.InProgress = false;
            TileAcquisitionFinished?.Invoke(this,
                                            new TileAcquisitionFinishedEventArgs
                                                {TileLayerGuid = tileLayerGuid, Row = row, Column = column});
        }

        /// <summary>
        /// These three overloads fill in the defaults, with null minimum and maximum pixel values
        /// and Rectangle.Empty as subRect, and forward to the full overload.
        /// </summary>
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, bool keepSource, double? acquisitionProgress = null)
        {
            TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, pluginInfo, null, null, keepSource, Rectangle.Empty,acquisitionProgress);
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, double? acquisitionProgress = null) {
            TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, pluginInfo, minPixel, maxPixel, keepSource, Rectangle.Empty, acquisitionProgress);
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, bool keepSource, Rectangle subRect, double? acquisitionProgress = null)
        {
            TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, pluginInfo, null, null, keepSource, subRect, acquisitionProgress);
        }

        /// <summary>
        /// Validates the tile, builds the file name, and checks the image against the layer's
        /// resolution and pixel format. Under the tile's exclusive lock it replaces the stored file
        /// with retries, updates tile and layer state, records the file name, and raises
        /// TileAcquisitionAcquired.
        /// </summary>
        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, string pluginInfo, ushort? minPixel, ushort? maxPixel, bool keepSource, Rectangle subRect, double? acquisitionProgress = null) {
            var tileLayer = projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer; // Returns null if not found

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            TileData tile = tileLayer.Tiles[column, row];
            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var extension = Path.GetExtension(fullImagePath);
            var fullPluginInfo = pluginInfo;
            // With channel suffixes on, plugin info "AF", channel "DAPI" and group "G1" give
            // "G1.AF.DAPI". Empty plugin info gives "G1.DAPI", and a channel with no group
            // (Guid.Empty) gives "AF.DAPI". First throws if the channel's group guid matches no
            // channel group.
            if (withChannelSuffix)
            {
                var channelDefinition = tileLayer.ChannelDefinitions[channel];
                if (string.IsNullOrWhiteSpace(fullPluginInfo))
                {
                    fullPluginInfo = channelDefinition.DisplayName;
                }
                else
                {
                    fullPluginInfo = fullPluginInfo + "." + channelDefinition.DisplayName;
                }
                if (channelDefinition.GroupGuid != Guid.Empty)
                {
                    fullPluginInfo = tileLayer.ChannelGroups.First(g => g.Guid == channelDefinition.GroupGuid).DisplayName + "." + fullPluginInfo ;
                }
            }
            // Figure out what filname should be.
            var filename = GetTileFilename(row, column, plane, channel, timeFrame, fullPluginInfo, extension);

            // The path returned by the simulator replaces the incoming one, so every check and the
            // move below work on that file.
            fullImagePath = imageDataSimulator.SimulateIfNeeded(fullImagePath, keepSource, tileLayer, filename);

            int fullImageWidth = 0, fullImageHeight = 0;
            System.Windows.Media.PixelFormat fullImagePixelFormat = default(System.Windows.Media.PixelFormat);
            // Width, height and pixel format are read from the file. A false result turns into a
            // FileLoadException.
            if(!ImageUtilities.GetImageParameters(fullImagePath, ref fullImageWidth, ref fullImageHeight, ref fullImagePixelFormat))
            {
                throw new FileLoadException("Cannot read image parameters from " + fullImagePath);
            }

            // With no sub-rectangle, the image must match the layer's full scan resolution, so a
            // 2048x2048 layer rejects a 1024x1024 image. With a sub-rectangle, the size must equal
            // the rectangle's size. The pixel format must match the layer in both cases.
            if (subRect.IsEmpty)
            {
                if (fullImageWidth != tileLayer.ScanResolution.Width || fullImageHeight != tileLayer.ScanResolution.Height)
                    throw new DataException(
                        string.Format(
                            "Image {0} does not suit tilelayer settings. Expected resolution {1}x{2} is different from image size of {3}x{4}",
                            fullImagePath, tileLayer.ScanResolution.Width, tileLayer.ScanResolution.Height,
                            fullImageWidth, fullImageHeight));

                if (fullImagePixelFormat != tileLayer.PixelFormat)
                    throw new DataException(string.Format(
                        "Image {0} does not suit tilelayer settings Expected bit depth {1} is different from image bit depth of {2}",
                        fullImagePath, tileLayer.PixelFormat, fullImagePixelFormat));
            }
            else
            {
                if (fullImageWidth != subRect.Width || fullImageHeight != subRect.Height || fullImagePixelFormat != tileLayer.PixelFormat)
                    throw new DataException("Image " + fullImagePath + " does not suit tilelayer settings");
            }

            // The destination comes from the same tile file name built above, resolved by the
            // layer against the project folder.
            var expectedFile = tileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, filename);
            var expectedDir = Path.GetDirectoryName(expectedFile);

            // when rerunning a plugin the tile may be locked inside an update-thumbs process. Wait up to 10 seconds.
            using (tileLockService[tileLayerGuid, new Point(column, row)].WaitForExclusiveLock(TimeSpan.FromSeconds(10)))
            {
                // There are up to 30 attempts with a one-second sleep between them, about 29
                // seconds in all. The failure on the last attempt (retries == 29) is rethrown. The
                // tile lock stays held for the whole loop and for the state updates after it.
                for (var retries = 0; retries < 30; retries++)
                {
                    try
                    {
                        if (!Directory.Exists(expectedDir))
                        {
                            Directory.CreateDirectory(expectedDir);
                        }
                        
                        // The recorded name is blanked before the old file is deleted, so while it
                        // is being replaced the tile reports no image. It stays blank if every
                        // attempt fails.
                        tile.SetImageFilename(channel, plane, timeFrame, "");

                        // Delete existing file.
                        if (File.Exists(expectedFile))
                        {
                            File.Delete(expectedFile);
                        }

                        // Move the file to the project's image file folder.
                        if (keepSource)
                        {
                            File.Copy(fullImagePath, expectedFile);
                        }
                        else
                        {
                            File.Move(fullImagePath, expectedFile);
                        }

                        break;
                    }
                    catch
                    {
                        Log.Warning("Unable to access file, retrying.", null, Log.CurrentLocation());
                        if (retries == 29) throw;
                        Thread.Sleep(1000);
                    }
                }

                					
	            // The layer's acquisition progress is changed only when the caller supplies a
	            // value.
	            if (acquisitionProgress != null) {
		            tileLayer.SetAcquisitionProgress(acquisitionProgress);
	            }
				
                // The tile's flags change only after the file is in place. The layer's preview
                // tiles are then cleared from the project folder.
                tile.Acquired = true;
                tile.Queued = false;
                tileLayer.UpdatePermissionsBasedOnCurrentState();
                tileLayer.PreviewTileLayer.Clear(projectService.CurrentProject.FileSystemLocation);

                // Store file name in project
                var filenameForMetaData = Path.GetFileName(expectedFile);
                // Only the bare file name is stored, together with subRect; GetTileImageStream
                // resolves it again through GetFullTileName.
                tile.SetImageFilename(channel, plane, timeFrame, filenameForMetaData, subRect);
                Log.Info("Tile [" + row + "," + column + "," + plane + ":" + channel + "," + timeFrame + "] acquired as " +
                         filenameForMetaData + ". AcquisitionProgress: " + tileLayer.AcquisitionProgress, Log.CurrentLocation());
                // The event is raised while the tile lock is still held, so handlers run before
                // another acquisition of the same tile can proceed.
                TileAcquisitionAcquired?.Invoke(this,
                                                 new TileAcquisitionFinishedEventArgs
                                                     {
                                                         TileLayerGuid = tileLayerGuid,
                                                         Row = row,
                                                         Column = column,
                                                         Plane = plane,
                                                         Channel = channel,
                                                         TimeFrame = timeFrame,
                                                         FullTileImagePath = expectedFile
                     
                                                     });

            }
        }

		/// <summary>
		/// True only when a non-empty file name is recorded for that channel, plane and time frame.
		/// Layer and tile lookup failures throw, as they do in TileStarted.
		/// </summary>
		public bool HasTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            var layer = projectService.CurrentProject.FindLayer(tileLayerGuid); // Returns null if not found
            var tileLayer = layer as TileLayer;
            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            TileData tile = tileLayer.Tiles[column, row];
            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            return !string.IsNullOrEmpty(tile.GetImageFilename(channel, plane, timeFrame));
        }

        /// <summary>
        /// The tile must be a TileAdapter. Any other ITile makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public bool HasTileImage(ITile tile, int plane, int channel, int timeFrame)
        {
            return !string.IsNullOrEmpty(((TileAdapter)tile).TileData.GetImageFilename(channel, plane, timeFrame));
        }

        /// <summary>
        /// BitmapCacheOption.OnLoad decodes the pixels before the stream is closed at the end of
        /// the using block. Every exception, including a missing layer or tile, is logged and
        /// turned into a null result.
        /// </summary>
        public BitmapSource GetTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            try
            {
                using (var fileStream = GetTileImageStream(tileLayerGuid, row, column, plane, channel, timeFrame))
                {
                    var decoder = BitmapDecoder.Create(fileStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                    // Only return one frame.
                    return decoder.Frames[0];
                }
            }
            catch (Exception exception)
            {
                Log.Error("Exception thrown when trying to read image file", exception, Log.CurrentLocation());
                return null;
            }
        }

        /// <summary>
        /// An unknown layer or a bad tile index throws. No recorded image, a missing file, or a
        /// failure to open it returns null. The caller owns the returned stream and must dispose
        /// it. FileShare.Read lets other readers open the same file at the same time.
        /// </summary>
        public Stream GetTileImageStream(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            var layer = projectService.CurrentProject.FindLayer(tileLayerGuid); // Returns null if not found
            var tileLayer = layer as TileLayer;
            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }


            if (column < 0 || column >= tileLayer.Columns || row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            TileData tile = tileLayer.Tiles[column, row];
            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var imageFilePath = tile.GetImageFilename(channel, plane, timeFrame);
            if (imageFilePath == null)
            {
                return null;
            }
            var fullFilename = tileLayer.GetFullTileName(projectService.CurrentProject.FileSystemLocation, imageFilePath);
            if (!File.Exists(fullFilename))
            {
                return null;
            }
            try
            {
                return new FileStream(fullFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception exception)
            {
                Log.Error("Exception thrown when trying to read image file " + fullFilename, exception, Log.CurrentLocation());
                return null;
            }
        }
        #region Navigation alignment

        /// <summary>
        /// After this, new navigation images get no saved alignment copied into their transform
        /// history.
        /// </summary>
        public void ClearNavigationImageAlignment()
        {
            var navSettings = configurationService.GetSettings<INavigationSettings>();
            navSettings.NavigationImageAlignment = null;
        }

        /// <summary>
        /// An alignment counts as existing only when it is non-null and holds at least one entry.
        /// </summary>
        public bool NavigationImageAlignmentExists()
        {
            var navSettings = configurationService.GetSettings<INavigationSettings>();
            return navSettings.NavigationImageAlignment != null && navSettings.NavigationImageAlignment.Count > 0;
        }

        /// <summary>
        /// The layer's transform history is copied into a new list, so later changes to the layer's
        /// own list do not alter the saved settings. If the guid does not name a visible layer in
        /// the project, nothing is saved.
        /// </summary>
        public void SaveNavigationImageAlignment(Maps.Plugins.Interfaces.ILayer navLayer)
        {
            // Store the alignment
            var visibleLayer = projectService.CurrentProject.FindLayer(navLayer.Guid) as IVisibleLayer;
            if (visibleLayer != null)
            {
                IList<TransformData> alignment = new List<TransformData>(visibleLayer.TransformHistory);
                var navSettings = configurationService.GetSettings<INavigationSettings>();
                navSettings.NavigationImageAlignment = alignment;
            }
        }

        #endregion
        /// <summary>
        /// Returns whatever the pyramid manager holds for the guid.
        /// </summary>
        public ImagePyramid GetPyramidForLayer(Guid layerGuid)
        {
            return imagePyramidManager.Get(layerGuid);
        }

        /// <summary>
        /// Does nothing when the layer has no pyramid. With desiredSize, the whole image is scaled
        /// to that size and always written as PNG, ignoring desiredFormat and the file extension.
        /// Without it, the full-resolution image is saved in desiredFormat, or in Image.Save's own
        /// default when no format is given.
        /// </summary>
        public void DrawPyramidToFile(Guid layerGuid, string fileName, Size? desiredSize = null, ImageFormat desiredFormat = null)
        {
            var pyramid = imagePyramidManager.Get(layerGuid);
            if (pyramid != null)
            {
                if (desiredSize != null)
                {
                    // FileMode.Create overwrites any existing file of that name.
                    var image = pyramid.CopyRect(new Rectangle(pyramid.ImagePos, pyramid.ImageSize), desiredSize.Value);
                    using (var stream = new FileStream(fileName, FileMode.Create))
                    {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image));
                        encoder.Save(stream);
                    }
                }
                else
                {
                    using (var image = pyramid.ReadImage(new Rectangle(pyramid.ImagePos, pyramid.ImageSize)))
                    {
                        if (desiredFormat != null)
                        {
                            image.Save(fileName, desiredFormat);
                        }
                        else
                        {
                            image.Save(fileName);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Returns null when there is no pyramid. Only the width is limited, and the aspect ratio
        /// is kept: a 4000x3000 image with maxWidth 1000 becomes 1000x750. Images no wider than
        /// maxWidth come back at full size.
        /// </summary>
        public BitmapSource DrawPyramidToImage(Guid layerGuid, int maxWidth)
        {
            var pyramid = imagePyramidManager.Get(layerGuid);
            BitmapSource image = null;
            if (pyramid != null)
            {
                Size targetSize;
                if (pyramid.ImageSize.Width > maxWidth)
                {
                    var ratio = (double)pyramid.ImageSize.Width / pyramid.ImageSize.Height;
                    targetSize = new Size(maxWidth, (int)(maxWidth / ratio));
                }
                else
                {
                    targetSize = pyramid.ImageSize;
                }
                image = pyramid.CopyRect(new Rectangle(pyramid.ImagePos, pyramid.ImageSize), targetSize);
            }
            return image;
        }

        public string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel, int plane, int timeFrame)
        {
            var layer = projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;
            if (layer != null)
            {
                // No bounds check on the tile here, unlike the other tile methods. A tile with no
                // image recorded has no path.
                var tile = layer.Tiles[col, row] ?? throw new TileNotFoundException(tileLayerGuid, row, col);
                var filename = tile.GetImageFilename(channel, plane, timeFrame);
                // The path is built from the layer's tiles location, not from GetFullTileName as
                // in TileAcquired and GetTileImageStream.
                return string.IsNullOrEmpty(filename) ? null : Path.Combine(layer.GetTilesLocation(projectService.CurrentProject.FileSystemLocation), filename);
            }
            throw new LayerNotFoundException(tileLayerGuid);
        }

        /// <summary>
        /// Uses the layer's display plane and its last time frame, so a layer with 5 time frames
        /// reads frame 4. An unknown layer throws before the full overload is reached.
        /// </summary>
        public string GetTileFilePath(Guid tileLayerGuid, int row, int col, int channel)
        {
            var layer = projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;
            if (layer != null)
            {
                return GetTileFilePath(tileLayerGuid, row, col, channel, layer.DisplayPlane, layer.TimeFrames - 1);
            }
            throw new LayerNotFoundException(tileLayerGuid);
        }
		#endregion

	}
}
