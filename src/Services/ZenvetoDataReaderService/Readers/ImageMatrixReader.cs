/*
 * Imports an ImageMatrix XML node as an image pyramid layer. TryRead reads the matrix attributes,
 * then BuildChannels and BuildImages turn the Channels and Images children into model objects,
 * logging and skipping entries that fail to read. The first image file found for each channel sets
 * that channel's pixel format. CreateImageLayerForMatrix opens the matrix with ImageFileHelper,
 * sizes and centres the layer with FindLayerBounds, fills plane data, and blocks until the pyramid
 * creator reports Finished. The layer is added to the target group and the Guid translation table
 * only when the build succeeds; cancellation leaves TryRead as OperationCanceledException, while
 * other errors make it log and return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps;
using Maps.Common.Extensions;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Common.Utils.ZenvetoImageMatrix;
using Maps.Common.Various;
using Maps.Licensing;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Maps.Plugins.Services.Services.ZenvetoDataReaderService.Readers
{
    public class ImageMatrixReader : ZenvetoDataReaderBase
    {
        private const string mapsNamespace = "http://www.vendor.example/schemas/maps";
        /// <summary>
        /// Suffix for fallback matrix names; it is shared by every TryRead call on this reader
        /// instance.
        /// </summary>
        private int unnamedCounter = 0;
        
        private readonly Length defaultPixelSize = Length.FromMicrometers(0.129);
        /// <summary>
        /// The three stage defaults together form the fallback position for an Image node that has
        /// no Position.
        /// </summary>
        private readonly Length defaultStageX = Length.FromMicrometers(0);
        private readonly Length defaultStageY = Length.FromMicrometers(0);
        private readonly Length defaultStageZ = Length.FromMicrometers(0);
        private readonly Color defaultChannelColor = Colors.White;

        /// <summary>
        /// Expression-bodied, so each access asks MapsServices for the service again instead of
        /// caching it.
        /// </summary>
        private IImagePyramidManager imagePyramidManager => MapsServices.GetService<IImagePyramidManager>();
        private Maps.Plugins.Interfaces.Services.ILayersManagerService layersManagerService => MapsServices.GetService<Maps.Plugins.Interfaces.Services.ILayersManagerService>();
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        /// <summary>
        /// Returns false without logging for nodes that are not a non-namespaced ImageMatrix, so
        /// another reader can try them. Returns false with a log entry when a matched node fails to
        /// import. Rethrows cancellation.
        /// </summary>
        public override bool TryRead(XmlNode matrixNode, IZenvetoDataReaderContext context)
        {
            // Check for node type
            if (matrixNode.NamespaceURI != string.Empty || matrixNode.LocalName != "ImageMatrix")
                return false;

            // Attempt to instantiate the ZENVETO matrix
            string matrixName = null;
            // Kept outside the try so the catch block can name the failed matrix by its Guid when
            // no name was read.
            Guid matrixGuid = Guid.Empty;
            try
            {
                // The fallback argument is evaluated before Read runs, so the counter advances for
                // every matrix, named or not. If the first matrix has a Name and the second has
                // none, the second becomes ImageMatrix_1.
                matrixName = Read<string>("Name", matrixNode, context, "ImageMatrix_" + (unnamedCounter++));
                matrixGuid = Read<Guid>("Guid", matrixNode, context);
                ZenvetoImageMatrix zenvetoImageMatrix = new ZenvetoImageMatrix(matrixName, matrixGuid);
                zenvetoImageMatrix.Visible = Read<bool>("Visible", matrixNode, context, true);
                zenvetoImageMatrix.Rotation = Angle.FromDegrees(Read<double>("Rotation", matrixNode, context, 0));
                zenvetoImageMatrix.TileWidth = Length.FromMicrometers(Read<double>("TileWidth", matrixNode, context));
                zenvetoImageMatrix.TileHeight = Length.FromMicrometers(Read<double>("TileHeight", matrixNode, context));
                zenvetoImageMatrix.TilePixelWidth = Read<int>("TilePixelWidth", matrixNode, context);
                zenvetoImageMatrix.TilePixelHeight = Read<int>("TilePixelHeight", matrixNode, context);

                // Process channels
                XmlNode channelsNode = matrixNode["Channels"];
                // Missing nodes are raised as XmlException, which the catch below turns into a
                // logged false return.
                if (channelsNode == null)
                    throw new XmlException($"Missing node 'Channels' in image matrix {zenvetoImageMatrix.Name}");
                List<ZenvetoMatrixChannel> channels = BuildChannels(zenvetoImageMatrix, channelsNode, context);
                // Individual channels that fail are already skipped inside BuildChannels, so the
                // matrix is rejected only when none are left.
                if (channels.Count == 0)
                    throw new XmlException($"Unable to read channels for image matrix {zenvetoImageMatrix.Name}");
                zenvetoImageMatrix.Channels.AddRange(channels);

                // Process images
                XmlNode imagesNode = matrixNode["Images"];
                if (imagesNode == null)
                    throw new XmlException($"Missing node 'Images' in image matrix {zenvetoImageMatrix.Name}");
                // As with channels, bad Image nodes are dropped one by one, and the import aborts
                // only if every image failed.
                List<ZenvetoMatrixImage> images = BuildImages(zenvetoImageMatrix, imagesNode, context);
                if (images.Count == 0)
                    throw new XmlException($"Unable to read images for image matrix {zenvetoImageMatrix.Name}");
                foreach (var image in images)
                    zenvetoImageMatrix.AddImage(image);

                // Read pixel formats from images
                for (int channel = 0; channel < zenvetoImageMatrix.Channels.Count; channel++)
                {
                    // The loop compares the list position of a channel, not its XML Index, with
                    // Index.Channel. The list is sorted by Index, so Index values 0, 1, 2 line up
                    // one to one with positions.
                    ZenvetoMatrixImage imageForChannel = zenvetoImageMatrix.Images.FirstOrDefault(i => i.Index.Channel == channel);
                    if (imageForChannel == null)
                        throw new XmlException($"Unable to find image for channel {channel} in image matrix {zenvetoImageMatrix.Name}");
                    // The channel's pixel format comes from decoding the first matching image
                    // file, so that file must exist and be readable at this point.
                    zenvetoImageMatrix.Channels[channel].PixelFormat = GetPixelFormat(imageForChannel.ImageFilePath);
                }

                // Create image layer for matrix
                CreateImageLayerForMatrix(zenvetoImageMatrix, context);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must bypass the generic handler below, which would otherwise turn
                // it into a plain false result.
                throw;
            }
            catch (Exception e)
            {
                // Picks the name when it was read, otherwise the Guid if it was read, otherwise
                // the literal "<unnamed>".
                Log.Error("Failed to import image matrix " + 
                                (matrixName != null ? matrixName : (matrixGuid != Guid.Empty ? matrixGuid.ToString() : "<unnamed>")), 
                            e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the channels ordered by their Index attribute, whatever their order in the XML.
        /// </summary>
        private List<ZenvetoMatrixChannel> BuildChannels(ZenvetoImageMatrix imageMatrix, XmlNode channelsNode, IZenvetoDataReaderContext context)
        {
            XmlNodeList channelNodeList = channelsNode.SelectNodes("Channel");
            // Keyed by Index, so a second channel with an Index already taken makes Add throw.
            // That channel is then logged and skipped, and the first one keeps its slot.
            SortedDictionary<int, ZenvetoMatrixChannel> channels = new SortedDictionary<int, ZenvetoMatrixChannel>();
            foreach (XmlNode channelNode in channelNodeList)
            {
                string channelName = "<unknown>";
                // A failure in any field drops the whole channel. The matrix import goes on with
                // the rest.
                try
                {
                    channelName = Read<string>("Name", channelNode, context, "<unknown>");
                    int index = Read<int>("Index", channelNode, context);
                    Guid guid = Read<Guid>("Guid", channelNode, context);
                    ZenvetoMatrixChannel channel = new ZenvetoMatrixChannel(imageMatrix, channelName, guid);
                    channel.Visible = Read<bool>("Visible", channelNode, context, true);
                    channel.Color = Read<Color>("Color", channelNode, context);
                    int cameraBits;
                    // CameraBits is optional: when TryRead finds no value, CameraRangeBits stays
                    // null instead of taking a default.
                    channel.CameraRangeBits = TryRead<int>("CameraBits", channelNode, context, out cameraBits) ? cameraBits : (int?)null;
                    channel.IsAdditive = Read<bool>("Additive", channelNode, context, false);
                    channels.Add(index, channel);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to import channel {channelName} for image matrix {imageMatrix.Name}", e);
                }
            }

            return channels.Values.ToList();
        }

        /// <summary>
        /// Keeps the XML order of Image nodes. An entry that fails to read is logged and left out,
        /// so the result can be shorter than the node list.
        /// </summary>
        private List<ZenvetoMatrixImage> BuildImages(ZenvetoImageMatrix imageMatrix, XmlNode imagesNode, IZenvetoDataReaderContext context)
        {
            XmlNodeList imageNodeList = imagesNode.SelectNodes("Image");
            List<ZenvetoMatrixImage> images = new List<ZenvetoMatrixImage>();
            foreach (XmlNode imageNode in imageNodeList)
            {
                try
                {
                    Guid guid = Read<Guid>("Guid", imageNode, context);
                    ZenvetoMatrixImage image = new ZenvetoMatrixImage(imageMatrix, guid)
                    {
                        Index = Read<ZenvetoMatrixIndex>("Index", imageNode, context),
                        Position = Read<ZenvetoPosition>("Position", imageNode, context, new ZenvetoPosition(new Position(defaultStageX, defaultStageY, defaultStageZ))),
                        ImageFilePath = Path.Combine(context.CurrentDirectory, Read<string>("RelativePath", imageNode, context)),
                        AcquisitionTime = Read<DateTime>("Time", imageNode, context, DateTime.MinValue)
                    };
                    images.Add(image);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to import image for image matrix {imageMatrix.Name}", e);
                }
            }

            return images;
        }

        /// <summary>
        /// Decodes the file only to learn its stored pixel format.
        /// </summary>
        private PixelFormat GetPixelFormat(string imageFile)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(imageFile);
            // OnLoad reads the whole file during EndInit, so Format is available on return.
            // IgnoreImageCache forces a fresh decode of the file. PreservePixelFormat reports the
            // format as stored in the file instead of a converted one.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            PixelFormat pixelFormat = image.Format;
            if (pixelFormat == PixelFormats.Indexed8)
                // HACK: workaround - apparently bitmapsource returns the image format as Indexed but really it is a grayscale image
                pixelFormat = PixelFormats.Gray8; 
            return pixelFormat;
        }

        /// <summary>
        /// Runs the whole pyramid build synchronously from the caller's point of view. Throws
        /// OperationCanceledException on cancellation and ImageImportException on build or attach
        /// errors.
        /// </summary>
        private ImagePyramidLayer CreateImageLayerForMatrix(ZenvetoImageMatrix imageMatrix, IZenvetoDataReaderContext context)
        {
            ImagePyramidLayer resultLayer = null;
            // The helper is disposed when this block ends, which is after the pyramid build has
            // finished and before the channel definitions are set up below.
            using (var imageFileHelper = new ImageFileHelper())
            {
                CheckCancel(context.CancelToken);

                // Open image file
                imageFileHelper.OpenImageMatrix(imageMatrix);

                // Figure out area
                List<int> seriesIds;
                // seriesIds gets one id per tile position. The size and centre come from the image
                // positions padded by half a tile.
                FindLayerBounds(imageMatrix, out seriesIds, out Length matrixTotalWidth, out Length matrixTotalHeight, out Length centerX, out Length centerY);

                // We only really need the first series, subsequent ones should be covered, we just need to arrange the stuff in sequences
                string filePath = imageMatrix.Images[0].ImageFilePath;
                imageFileHelper.CurrentSeries = 0;

                // Create image layer
                resultLayer = new ImagePyramidLayer(imageMatrix.Name, false, filePath);
                // Naming is checked against the target group now, although the layer is added to
                // that group only later, in the Finished handler.
                projectService.CurrentProject.AssignUniqueLayerName(context.TargetGroup.GetLayerForAdapter() as Rendario.Applications.Perseus.Project.ILayerGroup, resultLayer, true);

                resultLayer.StagePosition = new Rendario.Applications.SAL.Position()
                {
                    X = centerX.ToQuantity(),
                    Y = centerY.ToQuantity(),
                    R = imageMatrix.Images[0].Position.StagePosition.R != null ? imageMatrix.Images[0].Position.StagePosition.R.Value.ToQuantity() : null
                };
                resultLayer.Visible = imageMatrix.Visible;
                resultLayer.LayerRotation = imageMatrix.Rotation.ToRendarioType();
                resultLayer.HorizontalFieldWidth = matrixTotalWidth.ToRendarioType();
                resultLayer.VerticalFieldWidth = matrixTotalHeight.ToRendarioType();
                resultLayer.NumPlanes = imageFileHelper.NumZPlanes;
                resultLayer.NumTimeFrames = imageFileHelper.NumTimeFrames;
                resultLayer.CurrentPlane = imageFileHelper.CurrentZPlane;
                resultLayer.PlaneSpacing = imageFileHelper.ZPlaneSpacing?.ToRendarioType();
                if (imageFileHelper.ImagePlanePositions != null)
                {
                    // Only entry [plane, 0, 0] of each plane is read. The remaining indices of
                    // ImagePlanePositions and ImagePlaneFocuses are ignored here.
                    for (int plane = 0; plane < imageFileHelper.NumZPlanes; plane++)
                    {
                        Position position = imageFileHelper.ImagePlanePositions[plane, 0, 0]; //We'll only use the first image on the matrix for each series for now
                        Length? focus = null;
                        if (imageFileHelper.ImagePlaneFocuses != null)
                            focus = imageFileHelper.ImagePlaneFocuses[plane, 0, 0]; //We'll only use the first image on the matrix for each series for now
                        // A focus value wins over the Z position. When neither exists, the plane
                        // gets no SetPlaneInfo call at all.
                        if (focus != null)
                        {
                            resultLayer.SetPlaneInfo(plane, null, position, focus);
                            if (plane == 0)
                            {
                                // FirstPlaneDistance is taken from the focus, also when plane 0
                                // has no Z position.
                                resultLayer.FirstPlaneDistance = focus.Value.ToRendarioType();
                            }
                        }
                        else if (!position.IsEmpty)
                        {
                            //We couldn't find focus information (not parsed from the meta file): we'll store position for now since it might be upgraded to focus when the layer gets added
                            resultLayer.SetPlaneInfo(plane, null, position, position.Z);
                            if (plane == 0)
                            {
                                if (position.Z != null)
                                    resultLayer.FirstPlaneDistance = position.Z.Value.ToRendarioType();
                            }
                        }
                    }
                }

                // Last cancellation check before the long pyramid build. After this point,
                // cancellation goes through creator.Cancel in the progress handler.
                CheckCancel(context.CancelToken);

                // Create pyramid with multiple channel preprocess setup
                IImagePyramidCreator creator = imagePyramidManager.CreatePyramidFromImage(imageFileHelper,
                                                                                            resultLayer,
                                                                                            imageFileHelper.Transform, 
                                                                                            null, 
                                                                                            seriesIds);

                // Wait for it to be finished
                Exception exception = null;
                ManualResetEvent finish = new ManualResetEvent(false);
                creator.ProgressChanged += delegate (object sender, BackgroundProcessProgressChangedEventArgs args)
                {
                    // Progress values of 1 or below are not forwarded to the tracker.
                    if (args.ProgressPercentage > 1)
                        OnProgressChanged(context.ProgressTracker, args.ProgressPercentage);
                    // Cancellation is only polled when progress is reported, so a request takes
                    // effect at the next progress event.
                    if (context.CancelToken.IsCancellationRequested)
                        creator.Cancel();
                };
                // Success path: the matrix Guid and each channel Guid are mapped to the new
                // layer's Guids before the layer is added to its parent. A failure there is
                // captured in exception and handled like a build error.
                creator.Finished += delegate (object sender, BackgroundProcessFinishedEventArgs e)
                {
                    exception = e.Exception;
                    if (exception == null && !creator.Cancelled)
                    {
                        try
                        {
                            // Complete adding the layer (the layer hasn't been added to the tree yet)
                            var parent = context.TargetGroup.GetLayerForAdapter() as Rendario.Applications.Perseus.Project.ILayerGroup;
                            // Channel Guids are paired by position. This assumes the layer has at
                            // most as many channel definitions as the matrix has channels.
                            context.GuidTranslationTable.Add(imageMatrix.Guid, resultLayer.Guid);
                            context.CreatedLayersGuids.Add(resultLayer.Guid);
                            for (int channel = 0; channel < resultLayer.ChannelDefinitions.Count; channel++)
                                context.GuidTranslationTable.Add(imageMatrix.Channels[channel].Guid, resultLayer.ChannelDefinitions[channel].Guid);
                            parent.Layers.Add(resultLayer);
                        }
                        catch (Exception attachException)
                        {
                            exception = attachException;
                        }
                    }
                    // Both run for success, failure and cancellation alike. Set comes last, so the
                    // waiting thread resumes only after the handler, including this collection, is
                    // done.
                    System.GC.Collect();
                    finish.Set();
                };
                OnProgressMessageChanged(context.ProgressTracker, "Building image pyramid. Please wait...");
                creator.Run();
                // Waits without a timeout. The creator must raise Finished on every outcome,
                // including cancellation, or this call never returns.
                finish.WaitOne();

                // On exception - delete the folder, if created
                if (exception != null || creator.Cancelled)
                {
                    // Delete pyramid folder
                    string path = creator.PyramidLocation;
                    // Removes the partly built pyramid directory and everything under it, so a
                    // failed or cancelled build leaves no output on disk.
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                }

                // In cancelled - just throw
                if (creator.Cancelled)
                    throw new OperationCanceledException();

                // Throw exception on actual error
                if (exception != null)
                {
                    Log.Error("Error creating image layer from ZENVETO xml file", exception);
                    // Wrapped as ImageImportException. TryRead's generic catch logs it again and
                    // returns false.
                    throw new ImageImportException("Error creating image layer from ZENVETO xml file", exception);
                }
            }

            // Set up channels
            for (int channel = 0; channel < resultLayer.ChannelDefinitions.Count; channel++)
            {
                ChannelDefinition channelDefinition = resultLayer.ChannelDefinitions[channel];
                channelDefinition.IsAdditive = imageMatrix.Channels[channel].IsAdditive;
                channelDefinition.IsVisible = imageMatrix.Channels[channel].Visible;
                channelDefinition.ApplyChanges();
            }

            return resultLayer;
        }

        /// <summary>
        /// Worked example: images at X = 0 and 100 µm with a TileWidth of 50 µm give leftMost -25
        /// and rightMost 125. That makes totalWidth 150 µm and centerX 50 µm. Y works the same way
        /// with topMost taken from the largest Y.
        /// </summary>
        private void FindLayerBounds(ZenvetoImageMatrix imageMatrix, out List<int> seriesIds, out Length totalWidth, out Length totalHeight, out Length centerX, out Length centerY)
        {
            // Images is never empty here because TryRead rejects empty matrices. Every image needs
            // X and Y stage coordinates, since .Value is read on both.
            ZenvetoMatrixImage firstImage = imageMatrix.Images.First();
            var minPositionX = firstImage.Position.StagePosition.X.Value;
            var maxPositionX = minPositionX;
            var minPositionY = firstImage.Position.StagePosition.Y.Value;
            var maxPositionY = minPositionY;
            seriesIds = new List<int>();
            int nextId = 0;
            foreach (ZenvetoMatrixImage image in imageMatrix.Images)
            {
                Position position = image.Position.StagePosition;
                if (position.X.Value < minPositionX)
                    minPositionX = position.X.Value;
                if (position.X.Value > maxPositionX)
                    maxPositionX = position.X.Value;
                if (position.Y.Value < minPositionY)
                    minPositionY = position.Y.Value;
                if (position.Y.Value > maxPositionY)
                    maxPositionY = position.Y.Value;
                // One id is added for each image at plane 0, channel 0 and time frame 0, which is
                // one per tile position. Ids are consecutive from 0 in image order and are not
                // tied to the image itself.
                if (image.Index.Plane == 0 && image.Index.Channel == 0 && image.Index.TimeFrame == 0)
                {
                    seriesIds.Add(nextId);
                    ++nextId;
                }
            }

            Length halfTileWidth = imageMatrix.TileWidth / 2;
            Length halfTileHeight = imageMatrix.TileHeight / 2;
            Length leftMost = minPositionX - halfTileWidth;
            Length rightMost = maxPositionX + halfTileWidth;
            Length topMost = maxPositionY + halfTileHeight;
            Length bottomMost = minPositionY - halfTileHeight;
            totalWidth = rightMost - leftMost;
            totalHeight = topMost - bottomMost;
            centerX = leftMost + (rightMost - leftMost) / 2;
            centerY = bottomMost + (topMost - bottomMost) / 2;
        }

        /// <summary>
        /// The exception thrown here passes through TryRead's rethrow rather than being logged as a
        /// failure.
        /// </summary>
        private void CheckCancel(CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
                throw new OperationCanceledException();
        }

        /// <summary>
        /// The tracker may be null, in which case progress updates are dropped silently.
        /// </summary>
        private void OnProgressChanged(IProgressTracker progressTracker, float progressPercentage)
        {
            progressTracker?.UpdateProgress(progressPercentage);
        }

        /// <summary>
        /// Like OnProgressChanged, this does nothing when no tracker is supplied.
        /// </summary>
        private void OnProgressMessageChanged(IProgressTracker progressTracker, string message)
        {
            progressTracker?.UpdateMessage(message);
        }
    }
}
