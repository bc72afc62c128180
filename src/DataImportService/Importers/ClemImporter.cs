/*
 * Imports one XML descriptor that lists tile images (.ome.tif) with stage centres, pixel sizes,
 * channel metadata and marker points. Each grid of tiles becomes an image pyramid layer in the
 * current project, with marker annotation layers beside it. Import parses the channels, then
 * BuildGridList groups the image elements by their grid attribute into ClemGrid objects.
 * CreateImageLayersForGrids then calls ImportGrid for each grid; ImportGrid builds the pyramid in
 * the background and, once that finishes, creates the grid's layer groups, markers and holder
 * alignment on the dispatcher. The progress tracker, cancellation token and target group are
 * fields set at the start of Import, so the private helpers only work inside an Import call. Y
 * coordinates of images and markers are negated into one shared frame, and a failure removes the
 * layers and pyramid directories it had already created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Rendario.Applications.Common;
using Maps.Common;
using Maps.Common.Extensions;
using static Maps.Common.EventAggregatorTypes;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Utils.LeicaImageMatrix;
using Maps.Common.Various;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using AppPosition = Rendario.Applications.SAL.Position;
using Base = Rendario.Applications.Perseus.Base.Types;
using Color = System.Windows.Media.Color;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using Project = Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Services.DataImportService.Importers
{

    /// <summary>
    /// Used through IDataImporter: CanImport picks the file and Import does the work. Its private
    /// nested types only carry parsed XML data between the parsing and layer-building steps.
    /// </summary>
    public class ClemImporter : BaseImporter, IDataImporter
    {

        

        /// <summary>
        /// XML Data structures to help simplify parsing
        /// </summary>
        private class ImageMarker
        {
            /// <summary>
            /// Receives the image's Number attribute, or the image count of the grid when Number is
            /// absent.
            /// </summary>
            public int ParentImageIndex { get; }
            public Position StagePosition { get; }
            public System.Drawing.Color Color { get; }
            public string Name { get; }
            public ImageMarker(int index, double xPos, double yPos, double zPos, int registrationIndex, Position imageOrigin, int parentImageIndex)
            {
                // Produces names such as "Marker 3". CreateMarkerLayers prefixes this with the
                // grid number.
                Name = "Marker " + index;
                Base.Length x = Base.Length.FromMicrometers(xPos);
                Base.Length y = Base.Length.FromMicrometers(yPos);
                Base.Length z = Base.Length.FromMicrometers(zPos);

                // Only the X, Y and Z lengths are set; the three remaining position components are
                // left null.
                StagePosition = new Position(x, y, z, null, null, null);
                Color = GetColor(registrationIndex);
                ParentImageIndex = parentImageIndex;
            }
            /// <summary>
            /// Maps the marker's Registration value to a display colour. Values 1, 2 and 3 give
            /// yellow, green and blue; any other value logs a warning and gives white.
            /// </summary>
            private System.Drawing.Color GetColor(int registrationIndex)
            {
                switch (registrationIndex)
                {
                    case 1:
                        return System.Drawing.Color.Yellow;
                    case 2:
                        return System.Drawing.Color.FromArgb(0, 255, 0);
                    case 3:
                        return System.Drawing.Color.FromArgb(0, 0, 255);
                    default:
                        Log.Warning(
                            $"Missing color mapping for registration index {registrationIndex} in leica data.");
                        return System.Drawing.Color.White;
                }
            }
        }

        /// <summary>
        /// Collects every image and marker that shares one grid index. The first image seen for
        /// that index decides PixelFormat, and that format is then forced onto every image added
        /// later.
        /// </summary>
        private class ClemGrid
        {
            public int GridIndex { get; }
            public LeicaImageMatrix ImageMatrix { get; } = new LeicaImageMatrix();
            public PixelFormat PixelFormat { get; }
            public List<ImageMarker> Markers { get; } = new List<ImageMarker>();

            public ClemGrid(int index, PixelFormat pixelFormat)
            {
                GridIndex = index;
                PixelFormat = pixelFormat;
            }
        }

        /// <summary>
        /// One parsed channel. The colour is already converted to a WPF media colour and is copied
        /// into each grid's ChannelColors.
        /// </summary>
        private class LeicaChannel
        {
            public Color Color { get; }
            public string Name { get; }

            public LeicaChannel(string name, Color color)
            {
                Name = name;
                Color = color;
            }
        }

        /// <summary>
        /// Used in two places: CanImport requires it inside the file name, and SupportedFileFilters
        /// puts it into the dialog pattern.
        /// </summary>
        private const string FileNameTag = "{CLEM_Positions_ZENVETO}";
        /// <summary>
        /// These service properties are resolved again through MapsServices on every access; they
        /// are not cached.
        /// </summary>
        private Rendario.Applications.Perseus.Interfaces.IImagePyramidManager imagePyramidManager => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IImagePyramidManager>();
        private IDispatcherService dispatcherService => MapsServices.GetService<IDispatcherService>();
        private IDialogService DialogService => MapsServices.GetService<IDialogService>();
        /// <summary>
        /// These three fields are reset at the start of each Import, and the helpers called during
        /// that import read them. targetGroupCreated turns true only when CreateGridLayers creates
        /// the "LM" group itself. The rollback uses it to decide between deleting that whole group
        /// and deleting only the grid groups.
        /// </summary>
        private IProgressTracker progressTracker;
        private CancellationToken cancellationToken;
        private bool targetGroupCreated;

        /// <summary>
        /// Holder identity used twice: Import compares it to the current holder before offering a
        /// switch, and AlignToHolder aligns only when the current holder has this GUID.
        /// </summary>
        private Guid leicaCartridgeHolderGuid = new Guid("B7237BDF-5077-4B48-A362-771AAB62CD4E");
        /// <summary>
        /// Fallbacks used when an image element lacks a position, a pixel size or an index. Each
        /// use logs a warning that includes the fallback value.
        /// </summary>
        private readonly Base.Length defaultPixelSize = Base.Length.FromMicrometers(.129);
        private readonly Base.Length defaultStageX = Base.Length.FromMicrometers(0);
        private readonly Base.Length defaultStageY = Base.Length.FromMicrometers(0);
        private readonly Base.Length defaultStageZ = Base.Length.FromMicrometers(0);
        private readonly int defaultZIndex = 0;
        private readonly int defaultCIndex = 0;
        private readonly int defaultXIndex = 0;
        private readonly int defaultYIndex = 0;
        private readonly int defaultTIndex = 0;
        /// <inheritdoc />
        public ImporterType ImporterType => ImporterType.Leica;

        /// <inheritdoc />
        public bool CanImport(List<string> files)
        {
            // Accepts exactly one file. Its name must contain FileNameTag and end in ".xml", and
            // that extension check is case-sensitive, so ".XML" is rejected.
            if (files.Count > 1)
                return false;

            foreach (var file in files)
            {

                var fileName = Path.GetFileName(file);
                if (string.IsNullOrEmpty(fileName) || Path.GetExtension(fileName) != ".xml" || !fileName.Contains(FileNameTag))
                {
                    return false;
                }
            }

            return true;
        }

        /// <inheritdoc />
        public IList<Guid> Import(List<string> files, ILayerGroup desiredTargetGroup, IProgressTracker tracker,
            CancellationToken cancelToken)
        {
            IList<Guid> result = null;
            // The start time is used only for the duration written to the log at the end.
            DateTime startTime = DateTime.Now;
            StartImportLogEntry(files,"Leica Importer");
            //Setting it to null triggers CreateProjectLayerGroup()
            targetGroup = null;
            targetGroupCreated = false;
            progressTracker = tracker;
            cancellationToken = cancelToken;

            //Need to import with dot decimal separators


            CultureInfo prevCulture = Thread.CurrentThread.CurrentCulture;
            // Every int.Parse and double.Parse in the parsing helpers runs under this culture,
            // because none of them passes a format provider.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                OnProgressMessageChanged("Parsing ome tif...");
                var leicaDataFile = files[0];
                // Loads the whole descriptor once. The root element is then handed to every helper
                // that reads metadata, including the layer-creation step that runs later on the
                // dispatcher.
                var rootElement = XElement.Load(leicaDataFile);
                var channels = ParseChannels(rootElement);
                // Image paths inside the XML are resolved relative to the folder that contains the
                // descriptor.
                var grids = BuildGridList(channels, rootElement, Path.GetDirectoryName(leicaDataFile));


                //adding the holder definition
                if (grids.Count > 0 && licenseService.GetLicense(LicenseOptionName.HolderManager).IsActivated)
                {
                    var holderService = MapsServices.GetService<IHolderService>();
                    if (holderService.CurrentHolder == null || holderService.CurrentHolder.HolderGuid != leicaCartridgeHolderGuid)
                    {
                        var holderManagerService = MapsServices.GetService<Rendario.Applications.Perseus.HolderManager.IHolderManagerService>();
                        Rendario.Applications.Perseus.HolderManager.HolderDefinition holder = null;
                        if (holderManagerService.GetHolderManager().AvailableHolders.ContainsKey(leicaCartridgeHolderGuid))
                            holder = holderManagerService.GetHolderManager().AvailableHolders[leicaCartridgeHolderGuid];
                        if (holder != null)
                        {
                            // Two dialogs gate the switch. The user first says Yes to adding the
                            // holder; if a holder is already set, a second OK/Cancel warns that
                            // its alignment data will be lost. Either refusal leaves the project
                            // holder unchanged.
                            var dialogResult = false;
                            var message = "Do you want to add '" + holder.Name + "' holder to the project?";
                            if (DialogService.ShowMessage("Setting holder", message,
                                    ButtonPreset.YesNo, DialogIcon.Question) ==
                                Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Yes)
                            {
                                if (holderService.CurrentHolder != null)
                                {
                                    message = "You are about to change a holder for the project. This will delete the current holder and all its alignment data will be lost.\r\n" +
                                              "Are you sure you want to do so?";
                                    if (DialogService.ShowMessage("Holder change", message,
                                            ButtonPreset.OkCancel, DialogIcon.Question) ==
                                        Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
                                    {
                                        dialogResult = true;
                                    }
                                }
                                else
                                    dialogResult = true;
                            }
                            if (dialogResult)
                                projectService.CurrentProject.HolderDefinition = holder;
                        }
                    }
                }

                // Layer creation runs after the holder has been chosen, so AlignToHolder inside
                // CreateGridLayers sees the new current holder.
                result = CreateImageLayersForGrids(grids, rootElement);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Leica data import canceled");
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Error importing Leica data: " + ex);
                throw new ImageImportException("Error importing Leica data", ex);
            }
            finally
            {
                // Restores the caller's culture on every exit path, whether the import succeeded,
                // was cancelled or failed.
                Thread.CurrentThread.CurrentCulture = prevCulture;
            }



            Log.Info($"Import completed. Time to import: {(DateTime.Now - startTime).TotalSeconds} seconds");
            return result;
        }
        /// <summary>
        /// Creates the group through the layer manager, then returns the project-side layer object
        /// with the same GUID, which is the type the targetGroup field holds.
        /// </summary>
        private Project.ILayerGroup CreateProjectLayerGroup(string name, ILayerGroup targetGroup = null)
        {
            var group = layersManagerService.CreateLayerGroup(name, targetGroup);
            return projectService.CurrentProject.FindLayer(group.Guid) as Project.ILayerGroup;
        }
        /// <summary>
        /// Imports the grids in order and returns the GUIDs of their image layers. If any grid
        /// throws, the layers created so far are removed before the exception is rethrown.
        /// </summary>
        private IList<Guid> CreateImageLayersForGrids(List<ClemGrid> grids, XElement rootElement)
        {
            var result = new List<Guid>();
            var successLayers = new List<ILayerGroup>();
            try
            {
                foreach (var grid in grids)
                {
                    OnProgressMessageChanged($"Importing images for Grid {grid.GridIndex}...");
                    ImportGrid(grid, rootElement, out var imageLayer, out var gridLayerGroup);
                    result.Add(imageLayer.Guid);
                    successLayers.Add(gridLayerGroup);
                }
            }
            catch (Exception)
            {
                // When this import created the "LM" parent, deleting it removes every grid beneath
                // it. Otherwise the parent belonged to the project beforehand, so only the grid
                // groups that finished are deleted. The group of the grid that failed has already
                // been deleted by the catch in CreateGridLayers.
                if (targetGroupCreated && targetGroup != null)
                {
                    layersManagerService.DeleteLayer(targetGroup.CreateAdapter());
                }
                else
                {
                    foreach (var layerGroup in successLayers)
                    {
                        layersManagerService.DeleteLayer(layerGroup);
                    }
                }

                throw;
            }

            return result;
        }



        /// <summary>
        /// Builds the layer tree for one finished grid: "Grid N" holding "Grid N Images" (the
        /// pyramid layer) and "Grid N Markers". It also aligns those layers to the holder when the
        /// licence allows. All of this runs inside dispatcherService.Invoke, and the returned group
        /// is the one the delegate assigned.
        /// </summary>
        private ILayerGroup CreateGridLayers(Project.IVisibleLayer importedImageLayer, ClemGrid grid, XElement rootElement)
        {
            ILayerGroup gridLayerGroup = null;
            dispatcherService.Invoke((Action)(() =>
            {
                // The "LM" parent is created lazily, on the first grid. It is created again if the
                // stored group has since been removed from the project.
                if (targetGroup == null || layersManagerService.FindLayer(targetGroup.Guid) == null)
                {
                    targetGroup = CreateProjectLayerGroup("LM");
                    targetGroupCreated = true;
                }

                ILayerGroup targetLayerGroup = layersManagerService.FindLayer(targetGroup.Guid) as ILayerGroup;

                var createdLayers = new List<IVisibleLayer>();
                // GridIndex is zero-based but names are one-based: grid index 0 becomes "Grid 1".
                var gridNumber = grid.GridIndex + 1;
                var baseGridName = $"Grid {gridNumber}";

                ILayerGroup markerGroup = null;
                try
                {
                    gridLayerGroup = layersManagerService.CreateLayerGroup(baseGridName,targetLayerGroup);

                    var imagesGroup = layersManagerService.CreateLayerGroup(baseGridName + " Images", gridLayerGroup);
                    markerGroup = layersManagerService.CreateLayerGroup(baseGridName + " Markers", gridLayerGroup);
                    (imagesGroup.GetLayerForAdapter() as Project.ILayerGroup).Layers.Add(importedImageLayer);

                    var imageLayerAdapter = importedImageLayer.CreateAdapter();

                    createdLayers.Add(imageLayerAdapter);
                    var markerLayers = CreateMarkerLayers(grid.Markers, markerGroup, rootElement, gridNumber);
                    createdLayers.AddRange(markerLayers);

                    
                    // Only the image adapter and the marker layers just created are passed to
                    // alignment, so the same transform moves all of them together.
                    if (licenseService.GetLicense(LicenseOptionName.HolderManager).IsActivated)
                    {
                        // The image layer's stage position is the tile-mosaic centre that
                        // ImportGrid computed with FindLayerBounds, so alignment moves that
                        // centre.
                        Position imageOrigin = imageLayerAdapter.StagePosition.ToBaseType();
                        AlignToHolder(createdLayers, imageOrigin, grid);

                       
                        
                    }


                }
                catch
                {
                    // Deleting the grid group removes any sub-groups and layers already created
                    // under it, so a half-built grid leaves nothing behind before the exception
                    // propagates.
                    if (gridLayerGroup != null)
                    {
                        layersManagerService.DeleteLayer(gridLayerGroup);
                    }
                    throw;
                }


            }));
            return gridLayerGroup;
        }



        

        /// <summary>
        /// Applies the alignment only when the current holder is the cartridge holder. It then
        /// moves the grid's mosaic centre onto the centre of the holder sample area with the same
        /// index and rotates the layers by the holder-to-stage angle. GridIndex must be a valid
        /// index into SampleAreaDefinitons.
        /// </summary>
        private void AlignToHolder(List<IVisibleLayer> layersToAlign, 
            Position gridCenter, ClemGrid grid)
        {
            var holderService = MapsServices.GetService<IHolderService>();
            var holderInfo = holderService.CurrentHolder;
            if (holderInfo != null && holderInfo.HolderGuid == leicaCartridgeHolderGuid)
            {
                Matrix matrix = new Matrix();
                Matrix transformToScreen = holderService.HolderToStageTransformation;

                ISampleAreaDefinition sampleArea = holderInfo.SampleAreaDefinitons[grid.GridIndex];

                // Sample-area centres are in holder coordinates, in metres. Passing them through
                // HolderToStageTransformation gives the target point in stage metres.
                Point gridCenterTrans = new Point(sampleArea.Center.X.Value.Meters, sampleArea.Center.Y.Value.Meters);
                Point[] gridPoints = new Point[] { gridCenterTrans };
                transformToScreen.Transform(gridPoints);
                Point gridIndexCenterOnScreenCoOrds = gridPoints[0];
                Point imageOriginInStageCoOrds = new Point(gridCenter.X.Value.Meters, 
                    gridCenter.Y.Value.Meters);

                // The translation is the target minus the current centre. For example, a target of
                // (0.010, 0.005) m and an image centre of (0.002, 0.001) m give a shift of (0.008,
                // 0.004) m.
                matrix.Translate(gridIndexCenterOnScreenCoOrds.X - imageOriginInStageCoOrds.X,
                                 gridIndexCenterOnScreenCoOrds.Y - imageOriginInStageCoOrds.Y);
                Rendario.Common.Quantities.Angle angularOffset = transformToScreen.GetAngle();
                // RotateAt is appended after Translate, so each point is shifted first and then
                // rotated about the target centre. The centre therefore stays on the sample area
                // after rotation.
                matrix.RotateAt(angularOffset.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees), 
                    gridIndexCenterOnScreenCoOrds.X, gridIndexCenterOnScreenCoOrds.Y);

                foreach (var importedLayer in layersToAlign)
                {
                    // The same matrix goes to every layer, so markers keep their positions
                    // relative to the image.
                    importedLayer.ApplyTransform(matrix, $"Automatic alignment to Leica sample area {grid.GridIndex}");
                }
            }
        }

        /// <summary>
        /// Checked between images, between markers and before pyramid steps, so a cancel request
        /// shows up as OperationCanceledException at the next checkpoint.
        /// </summary>
        private void CheckCancel()
        {
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// Walks every child of Images and resolves each image file, skipping missing files and
        /// files that are not .ome.tif with a warning. Images are grouped into grids by their G
        /// attribute, and their markers are attached to the same grid. It throws if no image
        /// survived, and it drops grids that have no image with channel 0 at Z 0.
        /// </summary>
        private List<ClemGrid> BuildGridList(List<LeicaChannel> channels, XElement rootElement, string currentDirectory)
        {
            var grids = new List<ClemGrid>();
            var imagesElement = GetImagesElement(rootElement);

            var successfullyCreatedImages = 0;
            foreach (var child in imagesElement.Elements())
            {
                CheckCancel();
                var imageFile = GetImageFile(child, currentDirectory);
                if (imageFile == null || !File.Exists(imageFile))
                {
                    Log.Warning("Cannot find image " + imageFile + " to import during Leica import.");
                    continue;
                }

                // The extension test lower-cases the path, so ".OME.TIF" passes as well.
                if (!imageFile.ToLower().EndsWith(".ome.tif"))
                {
                    Log.Warning("Cannot import the image " + imageFile + " as it is not an ome.tif image.");
                    continue;
                }

                var gridIndex = GetGridIndex(child);
                // Grids are created in the order their index first appears. The returned list
                // keeps that order, not a sorted one.
                var grid = grids.FirstOrDefault(grid => grid.GridIndex == gridIndex);
                if (grid == null)
                {
                    // The pixel format of the first image found for a grid becomes the grid's
                    // format. Every later image in that grid takes it over on the next lines.
                    grid = CreateGrid(channels, gridIndex, GetPixelFormat(imageFile));
                    grids.Add(grid);
                }

                var imageIndexAttribute = child.Attribute("Number");
                int imageIndex = imageIndexAttribute != null
                    ? int.Parse(imageIndexAttribute.Value)
                    : grid.ImageMatrix.Images.Count;

                var matrixImage = CreateMatrixImage(imageFile, child);
                matrixImage.PixelFormat = grid.PixelFormat;
                ParseAndAddMarkers(child, grid, matrixImage, imageIndex);

                grid.ImageMatrix.Images.Add(matrixImage);
                // Only images with channel 0 at Z plane 0 are indexed. FindLayerBounds gives
                // exactly these images series IDs, and a grid without any of them is discarded
                // below.
                if (matrixImage.CIndex == 0 && matrixImage.ZIndex == 0)
                {
                    grid.ImageMatrix.IndexedImages.Add(matrixImage);
                }

                successfullyCreatedImages++;
            }

            if (grids.Count == 0)
            {
                throw new XmlException("No images were found to import. Aborting import.");
            }

            // Grids whose images all belong to other channels or planes are logged and left out.
            // The import then continues with the remaining grids rather than failing.
            var returnGrids = new List<ClemGrid>();
            foreach (var grid in grids)
            {
                if (grid.ImageMatrix.IndexedImages.Count > 0)
                {
                    returnGrids.Add(grid);
                }
                else
                {
                    Log.Error($"Cannot import images for grid {grid.GridIndex} due to missing source images.");
                }
            }
            return returnGrids;
        }

        /// <summary>
        /// Decodes the file once to read its stored pixel format. OnLoad reads the whole image
        /// during EndInit, and IgnoreImageCache prevents a cached bitmap from being returned. An
        /// 8-bit palette format is reported as 8-bit grey, so the palette is not used.
        /// </summary>
        private PixelFormat GetPixelFormat(string imageFile)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(imageFile);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
            bitmap.EndInit();

            var format = bitmap.Format;
            if (format == PixelFormats.Indexed8)
                format = PixelFormats.Gray8;
            return format;
        }

        /// <summary>
        /// Returns null when RelativeFileName is missing; the caller treats null the same way as a
        /// file that does not exist. Path.Combine returns the stored name unchanged when it is
        /// already an absolute path.
        /// </summary>
        private string GetImageFile(XElement imageElement, string currentDirectory)
        {
            var element = imageElement.Element("RelativeFileName");
            if (element == null)
            {
                Log.Warning("No relative file name tag found. Cannot find an image that is not defined.");
                return null;
            }

            var relativeImageFileName = element.Value;
            return Path.Combine(currentDirectory, relativeImageFileName);
        }

        /// <summary>
        /// Every grid gets the full channel list in XML order, so channel k has the same name and
        /// colour in every grid.
        /// </summary>
        private ClemGrid CreateGrid(List<LeicaChannel> channels, int gridIndex, PixelFormat pixelFormat)
        {
            ClemGrid grid = new ClemGrid(gridIndex, pixelFormat);
            foreach (var channel in channels)
            {
                grid.ImageMatrix.ChannelNames.Add(channel.Name);
                grid.ImageMatrix.ChannelColors.Add(channel.Color);
            }
            return grid;
        }

        /// <summary>
        /// Reads the G attribute. When it is absent the image goes into grid 0; a non-numeric value
        /// throws from int.Parse.
        /// </summary>
        private int GetGridIndex(XElement imageElement)
        {
            int gridIndex = 0;
            var gridIndexAttribute = imageElement.Attribute("G");
            if (gridIndexAttribute != null)
            {
                gridIndex = int.Parse(gridIndexAttribute.Value);
            }
            else
            {
                Log.Warning("Missing grid index attribute. Defaulting to 0");
            }
            return gridIndex;
        }

        /// <summary>
        /// Adds each marker of one image element to the grid's shared marker list. Markers without
        /// XPosition or YPosition are skipped with a warning; missing ZPosition becomes 0 and
        /// missing Registration becomes 1.
        /// </summary>
        private void ParseAndAddMarkers(XElement imageElement, ClemGrid grid, LeicaMatrixImage containingImage, int imageIndex)
        {
            var markerCollection = imageElement.Element("MarkerPoints");
            // This pattern is true both when MarkerPoints is missing and when it has no child
            // elements.
            if (markerCollection is not { HasElements: true })
            {
                Log.Warning("No markers found for image " + Path.GetFileNameWithoutExtension(containingImage.ImageFile));
                return;
            }
            foreach (var marker in markerCollection.Elements())
            {
                var indexAttribute = marker.Attribute("Number");
                // Without a Number attribute the marker is numbered by the grid's current marker
                // count. Marker numbers therefore continue across images in the same grid.
                int index = indexAttribute != null ? int.Parse(indexAttribute.Value) : grid.Markers.Count;

                var xPosAttribute = marker.Attribute("XPosition");
                if (xPosAttribute == null)
                {
                    Log.Warning("Skipping import of a marker because it doesn't have an 'XPosition' tag so we cannot place marker.");
                    continue;
                }
                //Its assumed the micrometers scaling is in micrometers
                var xPos = double.Parse(xPosAttribute.Value);

                var yPosAttribute = marker.Attribute("YPosition");
                if (yPosAttribute == null)
                {
                    Log.Warning("Skipping import of a marker because it doesn't have an 'YPosition' tag so we cannot place marker.");
                    continue;
                }
                var yPos = double.Parse(yPosAttribute.Value);

                //neeed to invert scaling for y is a flipped axis
                yPos *= -1;

                var zPosAttribute = marker.Attribute("ZPosition");
                double zPos = zPosAttribute != null ? double.Parse(zPosAttribute.Value) : 0;

                var registrationAttribute = marker.Attribute("Registration");
                int colorIndex = registrationAttribute != null ? int.Parse(registrationAttribute.Value) : 1;

                grid.Markers.Add(new ImageMarker(index, xPos, yPos, zPos, colorIndex, containingImage.StagePosition, imageIndex));
            }
        }

        /// <summary>
        /// Checks the required Images collection. Unlike the metadata readers, a missing or empty
        /// collection is fatal and throws XmlException, which Import wraps as an import error.
        /// </summary>
        private XElement GetImagesElement(XElement root)
        {
            var imagesTag = root.Element("Images");
            if (imagesTag == null)
            {
                throw new XmlException("Missing the image collection tag \"Images\" so we cannot attempt to import any images.");
            }

            if (!imagesTag.HasElements)
            {
                throw new XmlException("There were no images defined in the data file.");
            }

            return imagesTag;
        }

        /// <summary>
        /// Reads MetaData/Experiment/Channels. If any level is missing or empty it returns an empty
        /// list, and grids are then built without channel names or colours.
        /// </summary>
        private List<LeicaChannel> ParseChannels(XElement root)
        {
            List<LeicaChannel> channelData = new List<LeicaChannel>();
            var metaDataTag = root.Element("MetaData");
            if (metaDataTag == null)
            {
                Log.Warning("Unable to find 'MetaData' tag, unable to create/parse channel data");
                return channelData;
            }

            var experimentTag = metaDataTag.Element("Experiment");
            if (experimentTag == null)
            {
                Log.Warning("Unable to find 'Experiment' tag, unable to create/parse channel data");
                return channelData;
            }

            var channelsTag = experimentTag.Element("Channels");
            if (channelsTag == null)
            {
                Log.Warning("Unable to find 'Channels' tag, unable to create/parse channel data");
                return channelData;
            }

            if (!channelsTag.HasElements)
            {
                Log.Warning("No channel elements found, unable to create/parse channel data");
                return channelData;
            }

            foreach (var channel in channelsTag.Elements())
            {
                XAttribute nameAttribute = channel.Attribute("Name");
                string name = nameAttribute != null ? nameAttribute.Value : $"Channel {channelData.Count}";

                var contrastMethodAttribute = channel.Attribute("ContrastMethod");
                string contrastMethod = contrastMethodAttribute != null ? contrastMethodAttribute.Value : "Unknown";

                var lutAttribute = channel.Attribute("LUT");
                // An explicit LUT wins. Otherwise colours cycle red, green, blue by the channel's
                // position in the list.
                System.Drawing.Color color = lutAttribute != null ? ParseLut(lutAttribute) : IterateDefaultChannelColor(channelData.Count);

                System.Drawing.Color finalColor;
                // Colour is kept only for channels whose ContrastMethod is "fluo" in any letter
                // case. Every other method, including a missing attribute read as "Unknown", gives
                // white. For example, a fluo channel at position 1 without LUT is green, while a
                // brightfield one is white.
                if (contrastMethod.ToLower().Equals("fluo"))
                {
                    finalColor = color;
                }
                else
                {
                    finalColor = System.Drawing.Color.White;
                }

                channelData.Add(new LeicaChannel(name, finalColor.ToMediaColor()));
            }

            return channelData;
        }

        /// <summary>
        /// Maps the LUT names RED, GREEN, BLUE, GREY and GRAY case-insensitively. Any other value
        /// is tried as a named System.Drawing colour, and a result whose RGB is all zero becomes
        /// white; this covers unrecognised names, which Color.FromName returns with zero
        /// components.
        /// </summary>
        private static System.Drawing.Color ParseLut(XAttribute lutAttribute)
        {
            System.Drawing.Color lutColor;
            switch (lutAttribute.Value.ToUpper())
            {
                case "RED":
                    return System.Drawing.Color.FromArgb(255, 0, 0);
                case "GREEN":
                    return System.Drawing.Color.FromArgb(0, 255, 0);
                case "BLUE":
                    return System.Drawing.Color.FromArgb(0, 0, 255);
                case "GREY":
                case "GRAY":
                    return System.Drawing.Color.FromArgb(255, 255, 255);
                default:
                    Log.Warning("Missing color mapping for lutAttribute " + lutAttribute.Value + " in leica data.  Attempting to use named color.");
                    lutColor = System.Drawing.Color.FromName(lutAttribute.Value );
                    if (lutColor.R == 0 && lutColor.G == 0 && lutColor.B == 0)
                    {
                        return System.Drawing.Color.FromArgb(255, 255, 255);
                    }
                    break;
            }

            return lutColor;
        }

        /// <summary>
        /// Repeats with a period of three: index 4 becomes 1 and gives green; index 6 becomes 3,
        /// then 0, and gives red.
        /// </summary>
        private System.Drawing.Color IterateDefaultChannelColor(int index)
        {
            switch (index)
            {
                case 0: return System.Drawing.Color.FromArgb(255 , 0, 0);
                case 1: return System.Drawing.Color.FromArgb(0, 255, 0);
                case 2: return System.Drawing.Color.FromArgb(0, 0, 255);
                default: return IterateDefaultChannelColor(index - 3);
            }
        }

        /// <summary>
        /// Creates one annotation layer per distinct marker position under the grid's marker group.
        /// A marker whose StagePosition equals one already imported is skipped, so a point listed
        /// by several images appears only once.
        /// </summary>
        private List<IVisibleLayer> CreateMarkerLayers(List<ImageMarker> markerCollection, ILayerGroup markerGroup , XElement rootElement, int gridNumber)
        {
            var createdLayers = new List<IVisibleLayer>();
            if (markerCollection.Count > 0)
            {
                OnProgressMessageChanged("Importing Markers...");
                // Every marker of the grid is labelled with the same computer name, for example
                // "Leica System (ID:0)" when the metadata lacks both attributes.
                var systemName = $"{GetSystemName(rootElement)} (ID:{GetSystemId(rootElement)})";

                List<Position> importedMarkerPositions = new List<Position>();

                foreach(var marker in markerCollection)
                {
                    CheckCancel();
                    if (!importedMarkerPositions.Contains(marker.StagePosition))
                    {
                        importedMarkerPositions.Add(marker.StagePosition);

                        // Produces names such as "Grid 2 Marker 5". The rest of the arguments set
                        // a zero angle and zero sizes at the marker's stage position.
                        var leicaMarker = layersManagerService.CreateAnnotationLayer($"Grid {gridNumber} {marker.Name}",
                            markerGroup,
                            marker.StagePosition,
                            Base.Angle.FromDegrees(0),
                            Base.Length.FromMicrometers(0),
                            Base.Length.FromMicrometers(0),
                            null,
                            false,
                            true,
                            false,
                            true);

                        leicaMarker.Color = marker.Color;
                        leicaMarker.MicroscopeData.ComputerName = systemName;
                        // The plugin GUID is cleared to the empty GUID instead of being taken from
                        // the source file.
                        leicaMarker.MicroscopeData.PluginGuid = Guid.Empty;
                        createdLayers.Add(leicaMarker);
                    }
                }
                
            }
            return createdLayers;
        }

        /// <summary>
        /// Reads the Name attribute of MetaData/Experiment. At every missing level it logs and
        /// returns the default, so the layer name built by ImportGrid always has a value.
        /// </summary>
        private string GetExperimentName(XElement rootElement)
        {
            const string defaultExperimentName = "Leica Experiment";
            var metaDataTag = rootElement.Element("MetaData");
            if (metaDataTag == null)
            {
                Log.Warning("Unable to find 'MetaData' tag, using default experiment name: " + defaultExperimentName);
                return defaultExperimentName;
            }

            var experimentTag = metaDataTag.Element("Experiment");
            if (experimentTag == null)
            {
                Log.Warning("Unable to find 'Experiment' tag, using default experiment name: " + defaultExperimentName);
                return defaultExperimentName;
            }

            var experimentNameAttribute = experimentTag.Attribute("Name");
            if (experimentNameAttribute == null)
            {
                Log.Warning("Unable to find 'Name' attribute, using default experiment name: " + defaultExperimentName);
                return defaultExperimentName;
            }

            return experimentNameAttribute.Value;
        }

        /// <summary>
        /// Reads SystemName on MetaData itself, not on Experiment, and falls back to a fixed
        /// default.
        /// </summary>
        private string GetSystemName(XElement rootElement)
        {
            const string defaultSystemName = "Leica System";
            var metaDataTag = rootElement.Element("MetaData");
            if (metaDataTag == null)
            {
                Log.Warning("Unable to find 'MetaData' tag, using default system name: " + defaultSystemName);
                return defaultSystemName;
            }

            var systemNameAttribute = metaDataTag.Attribute("SystemName");
            if (systemNameAttribute == null)
            {
                Log.Warning("Unable to find 'SystemName' attribute, using default experiment name: " + defaultSystemName);
                return defaultSystemName;
            }

            return systemNameAttribute.Value;
        }

        /// <summary>
        /// Returned as text because it is only placed into the marker computer name. Missing data
        /// gives "0".
        /// </summary>
        private string GetSystemId(XElement rootElement)
        {
            const string defaultSystemId = "0";
            var metaDataTag = rootElement.Element("MetaData");
            if (metaDataTag == null)
            {
                Log.Warning("Unable to find 'MetaData' tag, using default system name: " + defaultSystemId);
                return defaultSystemId;
            }

            var systemIdAttribute = metaDataTag.Attribute("SystemID");
            if (systemIdAttribute == null)
            {
                Log.Warning("Unable to find 'SystemID' attribute, using default experiment name: " + defaultSystemId);
                return defaultSystemId;
            }

            return systemIdAttribute.Value;
        }



        /// <summary>
        /// Builds one matrix image from an XML element. The stage position is the image centre in
        /// micrometres, with Y negated. The physical size is pixels times pixel size: for example,
        /// 2048 pixels at the default 0.129 µm gives 264.192 µm.
        /// </summary>
        private LeicaMatrixImage CreateMatrixImage(string filePath, XElement imageElement)
        {
            Position position = new Position(GetStageXOfImage(imageElement),GetStageYOfImage(imageElement),GetStageZOfImage(imageElement), null, null, null);

            GetImageWidthAndHeight(imageElement, filePath, out var imagePixelWidth, out var imagePixelHeight);
            LeicaMatrixImage matrixImage = new LeicaMatrixImage(filePath)
            {
                Width = imagePixelWidth * GetPixelSizeXOfImage(imageElement),
                Height = imagePixelHeight * GetPixelSizeYOfImage(imageElement),
                PixelWidth = imagePixelWidth,
                PixelHeight = imagePixelHeight,
                StagePosition = position,
                CIndex = GetChannelIndex(imageElement),
                ZIndex = GetZIndex(imageElement),
                XIndex = GetXIndex(imageElement),
                YIndex = GetYIndex(imageElement),
                TIndex = GetTIndex(imageElement)
            };
            return matrixImage;
        }

        /// <summary>
        /// The channel (C) and Z indices are read from attributes. The X, Y and T field indices
        /// further down are read from child elements instead.
        /// </summary>
        private int GetChannelIndex(XElement imageElement)
        {
            var cAttribute = imageElement.Attribute("C");
            if (cAttribute == null)
            {
                Log.Warning($"Missing attribute tag 'C' for channel index of image. Defaulting to {defaultCIndex}");
                return defaultCIndex;
            }
            return int.Parse(cAttribute.Value);
        }

        private int GetZIndex(XElement imageElement)
        {
            var zAttribute = imageElement.Attribute("Z");
            if (zAttribute == null)
            {
                Log.Warning($"Missing attribute tag 'Z' for z index of image. Defaulting to {defaultZIndex}");
                return defaultZIndex;
            }
            return int.Parse(zAttribute.Value);
        }

        private int GetXIndex(XElement imageElement)
        {
            var xIndexElement = imageElement.Element("FieldX");
            if (xIndexElement == null)
            {
                Log.Warning($"Missing element tag 'FieldX' for x index of image. Defaulting to {defaultXIndex}");
                return defaultXIndex;
            }
            return int.Parse(xIndexElement.Value);
        }

        private int GetYIndex(XElement imageElement)
        {
            var yIndexElement = imageElement.Element("FieldY");
            if (yIndexElement == null)
            {
                Log.Warning($"Missing element tag 'FieldY' for y index of image. Defaulting to {defaultYIndex}");
                return defaultYIndex;
            }
            return int.Parse(yIndexElement.Value);
        }

        private int GetTIndex(XElement imageElement)
        {
            var tIndexElement = imageElement.Element("FieldT");
            if (tIndexElement == null)
            {
                Log.Warning($"Missing element tag 'FieldT' for t index of image. Defaulting to {defaultTIndex}");
                return defaultTIndex;
            }
            return int.Parse(tIndexElement.Value);
        }

        /// <summary>
        /// Element text is parsed as micrometres. Only Y is negated, so X and Z keep the sign
        /// stored in the file.
        /// </summary>
        private Base.Length GetStageXOfImage(XElement imageElement)
        {
            var xTag = imageElement.Element("ImageCenterPositionX");
            if (xTag == null)
            {
                Log.Warning($"Missing element tag 'ImageCenterPositionX' for stage x position of image. Defaulting to { defaultStageX.Micrometers}µm");
                return defaultStageX;
            }
            return Base.Length.FromMicrometers(double.Parse(xTag.Value));
        }

        private Base.Length GetStageYOfImage(XElement imageElement)
        {
            var yTag = imageElement.Element("ImageCenterPositionY");
            if (yTag == null)
            {
                Log.Warning($"Missing element tag 'ImageCenterPositionY' for stage y position of image. Defaulting to {defaultStageY.Micrometers}µm");
                return defaultStageY;
            }
            //Its assumed that the unit is micrometers
            return Base.Length.FromMicrometers(double.Parse(yTag.Value) * -1);
        }

        private Base.Length GetStageZOfImage(XElement imageElement)
        {
            var zTag = imageElement.Element("ImageCenterPositionZ");
            if (zTag == null)
            {
                Log.Warning($"Missing element tag 'ImageCenterPositionZ' for stage z position of image. Defaulting to {defaultStageZ.Micrometers}µm");
                return defaultStageZ;
            }
            return Base.Length.FromMicrometers(double.Parse(zTag.Value));
        }

        /// <summary>
        /// When a pixel size is missing, the 0.129 µm default is used for each axis independently.
        /// </summary>
        private Base.Length GetPixelSizeXOfImage(XElement imageElement)
        {
            var xTag = imageElement.Element("PhysicalPixelSizeX");
            if(xTag == null)
            {
                Log.Warning($"Missing element tag 'PhysicalPixelSizeX' for physical pixel width of image. Defaulting to {defaultPixelSize.Micrometers}µm");
                return defaultPixelSize;
            }
            return Base.Length.FromMicrometers(double.Parse(xTag.Value));
        }

        private Base.Length GetPixelSizeYOfImage(XElement imageElement)
        {
            var yTag = imageElement.Element("PhysicalPixelSizeY");
            if (yTag == null)
            {
                Log.Warning($"Missing element tag 'PhysicalPixelSizeY' for physical pixel height of image. Defaulting to {defaultPixelSize.Micrometers}µm");
                return defaultPixelSize;
            }
            return Base.Length.FromMicrometers( double.Parse(yTag.Value));
        }

        /// <summary>
        /// Reads ImageWidth and ImageHeight from the XML. If either one is missing or zero, both
        /// are replaced by the dimensions read from the image file. The file is opened only in that
        /// case and is disposed straight away.
        /// </summary>
        private void GetImageWidthAndHeight(XElement imageElement, string imageFile, out int imageWidth, out int imageHeight)
        {
            imageWidth = 0;
            imageHeight = 0;

            var imageWidthTag = imageElement.Element("ImageWidth");
            if (imageWidthTag == null)
            {
                Log.Warning($"Missing element tag 'ImageWidth' for width of image in pixels.");
            }
            else
            {
                imageWidth = int.Parse(imageWidthTag.Value);
            }


            var imageHeightTag = imageElement.Element("ImageHeight");
            if (imageHeightTag == null)
            {
                Log.Warning($"Missing element tag 'ImageHeight' for height of image in pixels.");
            }
            else
            {
                imageHeight = int.Parse(imageHeightTag.Value);
            }

            if (imageWidth == 0 || imageHeight == 0)
            {
                using var image = System.Drawing.Image.FromFile(imageFile);
                imageWidth = image.Width;
                imageHeight = image.Height;
            }
        }

        /// <summary>
        /// Builds the image pyramid for one grid and blocks until it has finished. On success the
        /// grid's layer groups are created from the Finished callback. On failure or cancel the
        /// pyramid directory is deleted and an exception is thrown, so the out parameters are set
        /// only on success.
        /// </summary>
        private void ImportGrid(ClemGrid grid, XElement rootElement, out Project.ILayer imageLayer, out ILayerGroup gridLayerGroup)
        {
            Project.ImagePyramidLayer resultLayer = null;
            ILayerGroup resultGridLayerGroup = null;

            LeicaImageMatrix imageMatrix = grid.ImageMatrix;
            // The layer name joins the one-based grid number with the experiment name, for example
            // "Grid 1 (Leica Experiment)". AssignUniqueNameToLayer then makes it unique.
            var experimentName = $"Grid {grid.GridIndex + 1} ({GetExperimentName(rootElement)})";

            using (var fileHelper = new ImageFileHelper())
            {
                // The helper must have the matrix open before the counts read below (Z planes,
                // time frames, current plane) and before the helper is handed to the pyramid
                // creator.
                fileHelper.OpenImageMatrix(imageMatrix);
                CheckCancel();
                // The layer's field width, field height and stage centre come from the spread of
                // the tile centres. The series IDs choose which tiles the pyramid uses.
                FindLayerBounds(imageMatrix, out var seriesIds, out var totalWidth, out var totalHeight, out var centerX, out var centerY);
                var firstImageFile = imageMatrix.Images[0].ImageFile;
                fileHelper.CurrentSeries = 0;

                resultLayer = new Project.ImagePyramidLayer(experimentName, false,firstImageFile );
                AssignUniqueNameToLayer(resultLayer);
                resultLayer.StagePosition = new AppPosition()
                {
                    X = centerX.ToQuantity(),
                    Y = centerY.ToQuantity()
                };
                resultLayer.HorizontalFieldWidth = totalWidth.ToRendarioType();
                resultLayer.VerticalFieldWidth = totalHeight.ToRendarioType();
                resultLayer.NumPlanes = fileHelper.NumZPlanes;
                resultLayer.NumTimeFrames = fileHelper.NumTimeFrames;
                resultLayer.CurrentPlane = fileHelper.CurrentZPlane;

                CheckCancel();
                var pyramidCreator = imagePyramidManager.CreatePyramidFromImage(
                    fileHelper,
                    resultLayer,
                    fileHelper.Transform,
                    null,
                    seriesIds);

                Exception backgroundException = null;
                ManualResetEvent finish = new ManualResetEvent(false);
                // Progress values of 1 or less are not forwarded. A cancel request stops the
                // creator from inside its progress callback, because the calling thread is blocked
                // in WaitOne.
                pyramidCreator.ProgressChanged += (sender, args) =>
                {
 
                    if (args.ProgressPercentage > 1)
                    {
                        OnProgressChanged(args.ProgressPercentage);
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        pyramidCreator.Cancel();
                    }
                };

                // Layer creation is done here, and only after a successful, uncancelled build. An
                // exception it throws is stored in backgroundException, so ImportGrid rethrows it
                // on the calling thread.
                pyramidCreator.Finished += (sender, e) =>
                {
                    backgroundException = e.Exception;

                    if (backgroundException == null && !pyramidCreator.Cancelled)
                    {
                        try
                        {
                            resultGridLayerGroup = CreateGridLayers(resultLayer, grid, rootElement);
                        }
                        catch (Exception ex)
                        {
                            backgroundException = ex;
                        }
                    }
                    GC.Collect();
                    // Setting the event must be the last step. WaitOne below then returns only
                    // after backgroundException and resultGridLayerGroup have their final values.
                    finish.Set();
                };
                OnProgressMessageChanged("Building image pyramid. Please wait...");
                pyramidCreator.Run();
                finish.WaitOne();
                
                // A failed or cancelled build leaves a partial pyramid on disk, so its directory
                // is removed before either exception is thrown.
                if (backgroundException != null || pyramidCreator.Cancelled)
                {
                    var dir = pyramidCreator.PyramidLocation;
                    if (Directory.Exists(dir))
                    {
                        Directory.Delete(dir, true);
                    }
                }

                // Cancellation is checked before errors, so a cancelled build surfaces as
                // OperationCanceledException even if an exception was also recorded.
                if (pyramidCreator.Cancelled)
                    throw new OperationCanceledException();

                if (backgroundException != null)
                {
                    
                    {
                        Log.Error("Error creating image layer from Leica xml file", backgroundException);
                        throw new ImageImportException("Error creating image layer from Leica xml file", backgroundException);
                    }
                }
            }

            imageLayer = resultLayer;
            gridLayerGroup = resultGridLayerGroup;
        }

        /// <summary>
        /// Finds the extreme tile centres across all images of the grid. The bounds are then
        /// widened by half the first image's width and height, which assumes all tiles have that
        /// size. Example: X centres at 0 and 500 µm with 264 µm-wide tiles give edges at -132 and
        /// 632, a total width of 764 and a centre of 250.
        /// </summary>
        private void FindLayerBounds(LeicaImageMatrix imageMatrix,
            out List<int> seriesIds,
            out Base.Length totalWidth,
            out Base.Length totalHeight,
            out Base.Length centerX,
            out Base.Length centerY)
        {
            LeicaMatrixImage first = imageMatrix.Images[0];

            var left = first.StagePosition.X.Value;
            var right = left;
            // Y bounds are tracked in the sign-flipped stage frame produced by GetStageYOfImage;
            // "top" holds the largest Y and is raised by halfHeight below to reach the outer
            // edge.
            var top = first.StagePosition.Y.Value;
            var bottom = top;
            seriesIds = new List<int>();
            int seriesId = 0;
            foreach (var image in imageMatrix.Images)
            {
                Position position = image.StagePosition;
                if (position.X.Value < left)
                {
                    left = position.X.Value;
                }

                if (position.X.Value > right)
                {
                    right = position.X.Value;
                }
                if (position.Y.Value > top)
                {
                    top = position.Y.Value;
                }

                if (position.Y.Value < bottom)
                {
                    bottom = position.Y.Value;
                }
                // Series IDs are numbered 0, 1, 2 and so on, in the order the indexed images (C 0,
                // Z 0) appear in Images. This matches the order in which BuildGridList added them
                // to IndexedImages.
                if (image.ZIndex == 0 && image.CIndex == 0)
                {
                    seriesIds.Add(seriesId);
                    seriesId++;
                }
            }

            //expand total width by letting the left and right edges of the image extend to center of
            // end images
            var halfWidth = first.Width / 2;
            var halfHeight = first.Height / 2;
            var leftEdge = left - halfWidth;
            var rightEdge = right + halfWidth;
            var topEdge = top + halfHeight;
            var bottomEdge = bottom - halfHeight;
            totalWidth = rightEdge - leftEdge;
            totalHeight = topEdge - bottomEdge;
            centerX = leftEdge + (rightEdge - leftEdge) / 2;
            centerY = bottomEdge + (topEdge - bottomEdge) / 2;
        }

        /// <summary>
        /// Both progress helpers do nothing when no tracker was passed to Import.
        /// </summary>
        private void OnProgressChanged(float progressPercentage)
        {
            progressTracker?.UpdateProgress(progressPercentage);
        }

        /// <summary>
        /// The text before "|" is the dialog description and the text after it is the match
        /// pattern, which requires the tag in the file name, as CanImport does.
        /// </summary>
        public List<string> SupportedFileFilters =>
            new List<string> { "Leica CLEM File (" + FileNameTag + "*.xml) |" + FileNameTag + "*.xml" };
        
        private void OnProgressMessageChanged(string message)
        {
            progressTracker?.UpdateMessage(message);
        }
    }
}
