/*
 * Merges several image pyramid layers that share width, height, plane count and time-frame count
 * into one new multi-channel layer. MergeLayers first checks the selection with CanMergeLayers,
 * resolves each adapter to its ImagePyramidLayer, and builds an empty merged layer from the first
 * one. For each source layer it then copies the channel groups, channel definitions, per-(t, z, c)
 * pyramid folders and histograms into the merged layer. A single channel counter is passed by
 * reference across layers, so merged channels are numbered consecutively. Only after every layer
 * is copied are the preprocess parameters written and the layer added to the project and saved.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Common.Services;
using Maps.Common.ImageAnalysis;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services.DialogService;
using ILayer = Maps.Plugins.Interfaces.ILayer;

namespace Maps.Plugins.Services
{
    public class LayerMergingService : ILayerMergingService
    {
        /// <summary>
        /// Each of these properties looks up its service from MapsServices on every access; none is
        /// cached.
        /// </summary>
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IHistogramService histogramManager => MapsServices.GetService<IHistogramService>();
        private IImagePyramidManager imagePyramidManager => MapsServices.GetService<IImagePyramidManager>();
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        private IDialogFactoryService dialogFactoryService => MapsServices.GetService<IDialogFactoryService>();
        private ISelectionService selectionService => MapsServices.GetService<ISelectionService>();
        private IFileIOWrapperService FileIoWrapperService => MapsServices.GetService<IFileIOWrapperService>();

        public LayerMergingService()
        {
        }

        /// <summary>
        /// Runs the whole merge behind a cancellable progress dialog. On invalid input it shows the
        /// rejection reason and returns without creating anything.
        /// </summary>
        public void MergeLayers(IList<ILayer> layersToMerge)
        {
            if (!CanMergeLayers(layersToMerge, out var reason))
            {
                dialogService.ShowMessage("Unable to Merge", "Passed layers are not able to be merged.\n" + reason,
                    MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                return;
            }

            // This runs before the try block, so a failing cast of an adapter to ImagePyramidLayer
            // is not handled by the catch clauses below.
            var layers = GetImagePyramidLayers(layersToMerge);
            // The using declaration disposes the dialog when the method exits on any path,
            // including cancel and error.
            using var dialog = dialogFactoryService.CreateProgressDialog("Merging Layers", "Merging selected layers...Please wait");
            dialog.IsCancelVisible = true;

            try
            {
                dialog.ShowDialog();

                var firstLayer = layers[0];
                var totalSize = layers.Count;
                // Position, field widths, rotation, planes and time frames are taken from the
                // first layer only. CanMergeLayers has already required matching size, plane and
                // time-frame counts.
                var mergedLayer = InitializeMergedLayer(firstLayer);
                var rootPyramidPath = imagePyramidManager.GetPyramidLocation(mergedLayer);
                // Shared across all source layers through the ref parameter. A first layer with 2
                // channels leaves it at 2, so the second layer's channels become merged channels
                // 2, 3 and so on.
                var channelIndex = 0;
                var layerCount = 0;

                foreach (var imagePyramidLayer in layers)
                {
                    dialog.Content.Description = "Merging Layer: " + imagePyramidLayer.DisplayName;
                    CheckForUserCancel(dialog.CancellationToken);
                    CopyChannelPyramidsForImageLayer(rootPyramidPath, ref channelIndex, imagePyramidLayer, mergedLayer, dialog.CancellationToken);
                    layerCount++;
                    // Percentage of layers finished. With 3 layers, the second one gives 100 * 2 /
                    // 3.0 = 66.67 and the caption "2/3".
                    dialog.Content.Progress = (100 * layerCount) / (double)totalSize;
                    dialog.Content.Caption = $"{layerCount}/{totalSize}";
                }

                // Must run after the loop so the parameters cover every copied channel definition,
                // group and registered histogram.
                GenerateMultiChannelParameters(mergedLayer);
                AddMergedLayerIntoProject(mergedLayer);
            }
            catch (OperationCanceledException)
            {
                Log.Info("User aborted layer merge process.");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to merge requested layers", ex);
                dialogService.ShowMessage("Error", "Failed to merge requested layers. See logs for details.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Failed);
                return;
            }
        }

        /// <summary>
        /// Returns true only for two or more layers that are all IImageLayer with the same width,
        /// height, plane count and time-frame count as the first. Otherwise it returns false, and
        /// reason names the first offending layer.
        /// </summary>
        public bool CanMergeLayers(IList<ILayer> layersToMerge, out string reason)
        {

            reason = "";

            // Zero or one layer is rejected with reason left empty, so the message in MergeLayers
            // shows no detail.
            if (layersToMerge.Count <= 1)
            {
                return false;
            }

            int? width = null;
            int? height = null;
            int? numPlanes = null;
            int? numTimeFrames = null;

            foreach (var layer in layersToMerge.ToList())
            {
                if (layer is IImageLayer selectedLayer)
                {
                    // The first image layer seeds the reference values. It then matches itself,
                    // and every later layer must equal those values.
                    if (!width.HasValue)
                        width = selectedLayer.WidthInPixels;

                    if (!height.HasValue)
                        height = selectedLayer.HeightInPixels;

                    if (!numPlanes.HasValue)
                        numPlanes = selectedLayer.NumPlanes;

                    if (!numTimeFrames.HasValue)
                        numTimeFrames = selectedLayer.NumTimeFrames;

                    if (width == selectedLayer.WidthInPixels &&
                        height == selectedLayer.HeightInPixels &&
                        numPlanes == selectedLayer.NumPlanes &&
                        numTimeFrames == selectedLayer.NumTimeFrames)
                    {
                        continue;
                    }

                    reason = $"Selected layer '{layer.DisplayName}' must match the resolution, plane count and time frame count of other selected layers and doesn't";
                    return false;

                }

                // Reached only for a layer that is not an IImageLayer, since the matching branch
                // always continues or returns.
                reason = $"Selected layer '{layer.DisplayName}' is an invalid layer type for merging.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Registers a clone of the histogram returned for the source channel under the new
        /// channel's Guid, so the two channels hold separate Histogram instances. Nothing is
        /// registered when the result is not a Histogram.
        /// </summary>
        private void CopyChannelHistogram(Guid originalLayerChannelGuid, Guid mergedLayerNewChannelGuid)
        {
            if (histogramManager.GetOrCreateHistogram(originalLayerChannelGuid) is Histogram histogram)
            {
                histogramManager.RegisterHistogram(mergedLayerNewChannelGuid, histogram.Clone());
            }
        }

        /// <summary>
        /// Creates the empty target layer named "Merged Layer", copying placement and plane/time
        /// settings from the first source layer.
        /// </summary>
        private ImagePyramidLayer InitializeMergedLayer(ImagePyramidLayer firstLayerToMerge)
        {
            var result = new ImagePyramidLayer("Merged Layer", false)
            {
                StagePosition = firstLayerToMerge.StagePosition,
                HorizontalFieldWidth = firstLayerToMerge.HorizontalFieldWidth,
                VerticalFieldWidth = firstLayerToMerge.VerticalFieldWidth,
                LayerRotation = firstLayerToMerge.LayerRotation,
                IsAligned = firstLayerToMerge.IsAligned,
                Visible = true,
                NumPlanes = firstLayerToMerge.NumPlanes,
                CurrentPlane = firstLayerToMerge.CurrentPlane,
                NumTimeFrames = firstLayerToMerge.NumTimeFrames,
                CurrentTimeFrame = firstLayerToMerge.CurrentTimeFrame
            };

            // Emptied so the merged layer ends up holding only the definitions and groups copied
            // from the source layers.
            result.ChannelDefinitions.Clear();
            result.ChannelGroups.Clear();

            return result;
        }

        /// <summary>
        /// Gives the merged layer a name unique within the current layer group, adds it there,
        /// selects it through an adapter and saves the project.
        /// </summary>
        private void AddMergedLayerIntoProject(ImagePyramidLayer mergedLayer)
        {
            var currentLayerGroup = projectService.CurrentProject.GetCurrentLayerGroup();
            mergedLayer.DisplayName = projectService.CurrentProject.GetUniqueLayerName(
                currentLayerGroup,
                mergedLayer.DisplayName,
                true);

            currentLayerGroup.Layers.Add(mergedLayer);
            var layer = Maps.Plugins.Data.Adapters.CreateAdapter(mergedLayer);
            selectionService.SelectLayer(layer);
            GC.Collect();
            projectService.SaveProject(true, true);
        }

        /// <summary>
        /// Builds preprocess parameters from the merged layer's channels and groups plus the
        /// histogram service. It writes them into the merged layer's pyramid folder.
        /// </summary>
        private void GenerateMultiChannelParameters(ImagePyramidLayer mergedLayer)
        {
            var rootPyramidPath = imagePyramidManager.GetPyramidLocation(mergedLayer);
            var mergedParams = imagePyramidManager.CreatePreprocessParameters(
                mergedLayer.ChannelDefinitions,
                mergedLayer.ChannelGroups,
                histogramManager,
                null);

            mergedParams.WriteToFile(rootPyramidPath);
        }

        /// <summary>
        /// Converts a cancellation request into OperationCanceledException, which MergeLayers
        /// catches. It is checked once per layer and once per copied (t, z) folder.
        /// </summary>
        private void CheckForUserCancel(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }

        private string GetPyramidDirectoryToMerge(ImagePyramidLayer imagePyramidLayer, int t, int z, int c)
        {
            return imagePyramidManager.GetPyramidFolderForPyramidLayer(imagePyramidLayer, t, z, c);
        }


        /// <summary>
        /// The source folder was found with the source layer's own channel index. Here c is the
        /// merged channel index, so the copy lands under the merged layer's numbering.
        /// </summary>
        private void CopyPyramidSourceToNewLocation(int t, int z, int c, string rootPyramidPath, string pyramidFolder)
        {
            var destinationFolderName = CreateDestinationPyramidFolderName(t, z, c, rootPyramidPath);
            FileIoWrapperService.CopyDirectory(pyramidFolder, destinationFolderName);
        }
        private string CreateDestinationPyramidFolderName(int t, int z, int c, string rootPyramidPath)
        {
            var pyramidRelativePath = imagePyramidManager.GetPyramidFolderName(t, z, c);
            return Path.Combine(rootPyramidPath, pyramidRelativePath);
        }

        private ChannelDefinition CreateChannelDefinitionCopy(ChannelDefinition channelToCopy, string pyramidLayerName)
        {
            var newChannel = channelToCopy.Copy();
            EnsureNewChannelHasName(newChannel, pyramidLayerName);
            return newChannel;
        }

        /// <summary>
        /// A channel whose name is null, empty or "Default" takes the source layer's display name,
        /// so merged channels from different layers can be told apart.
        /// </summary>
        private void EnsureNewChannelHasName(ChannelDefinition channel, string pyramidLayerName)
        {
            if (string.IsNullOrEmpty(channel.DisplayName) || channel.DisplayName.Equals("Default"))
            {
                channel.DisplayName = pyramidLayerName;
            }
        }

        /// <summary>
        /// Handles one source layer. It copies the channel groups, then for each channel copies the
        /// definition, every time-frame and plane pyramid folder, and the histogram. For example, 2
        /// time frames and 3 planes give 6 folder copies per channel.
        /// </summary>
        private void CopyChannelPyramidsForImageLayer(
            string rootPyramidPath,
            ref int mergedLayerChannelIndex,
            ImagePyramidLayer imagePyramidLayer,
            ImagePyramidLayer mergedLayer,
            CancellationToken cancellationToken)
        {
            // Maps each source group Guid to the Guid of its copy, so copied channel definitions
            // can point at the merged layer's groups.
            var channelGroupsToMergeLayer = new Dictionary<Guid, Guid>();

            foreach (var channelGroup in imagePyramidLayer.ChannelGroups)
            {
                var channelGroupCopy = channelGroup.Copy();
                channelGroupsToMergeLayer.Add(channelGroup.Guid, channelGroupCopy.Guid);
                mergedLayer.ChannelGroups.Add(channelGroupCopy);
            }

            var localChannelIndex = 0;
            foreach (var channelToMerge in imagePyramidLayer.ChannelDefinitions)
            {
                var channelDefinitionCopy = CreateChannelDefinitionCopy(channelToMerge, imagePyramidLayer.DisplayName);

                // Guid.Empty marks an ungrouped channel and is kept as is. Any other group Guid
                // must be among this layer's groups, or the dictionary lookup throws
                // KeyNotFoundException.
                if (channelDefinitionCopy.GroupGuid != Guid.Empty)
                {
                    channelDefinitionCopy.GroupGuid = channelGroupsToMergeLayer[channelToMerge.GroupGuid];
                }

                mergedLayer.ChannelDefinitions.Add(channelDefinitionCopy);

                for (var t = 0; t < imagePyramidLayer.NumTimeFrames; t++)
                {
                    for (var z = 0; z < imagePyramidLayer.NumPlanes; z++)
                    {
                        CheckForUserCancel(cancellationToken);

                        // localChannelIndex counts channels within this source layer from 0 and
                        // selects the source folder. mergedLayerChannelIndex continues across
                        // layers and selects the destination.
                        var pyramidFolder = GetPyramidDirectoryToMerge(imagePyramidLayer, t, z, localChannelIndex);
                        CopyPyramidSourceToNewLocation(t, z, mergedLayerChannelIndex, rootPyramidPath, pyramidFolder);
                    }
                }

                CopyChannelHistogram(channelToMerge.Guid, channelDefinitionCopy.Guid);
                mergedLayerChannelIndex++;
                localChannelIndex++;
            }
        }

        /// <summary>
        /// Resolves each adapter back to its underlying layer. The direct cast throws
        /// InvalidCastException for anything that is not an ImagePyramidLayer.
        /// </summary>
        private List<ImagePyramidLayer> GetImagePyramidLayers(IList<ILayer> layersToMerge)
        {
            var result = new List<ImagePyramidLayer>();
            foreach (var layer in layersToMerge)
            {
                result.Add((ImagePyramidLayer)Maps.Plugins.Data.Adapters.GetLayerForAdapter(layer));
            }

            return result;
        }
    }
}
