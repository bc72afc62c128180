/*
 * Creates the single-plane output layer for a focus-stack merge and feeds a tile's plane images to
 * the image processing service. CreateMergedLayer copies the source layer into its owner group
 * under a unique name and lets tile layer managers copy the grid onto it. ProcessFocusStack
 * collects one image path per plane and calls MergeFocusStack with them and the output path.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class FocusStackProcessingService : IFocusStackProcessingService
    {
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private IImageProcessingService imageProcessingService => MapsServices.GetService<IImageProcessingService>();

        public ITileLayer CreateMergedLayer(ITileLayer tileLayer)
        {
            var sourceLayer = tileLayer.GetTileLayerForAdapter();
            var parentLayer = this.projectService.CurrentProject.FindOwnerGroup(sourceLayer);

            var layerPrototype = sourceLayer.Copy();

            layerPrototype.DisplayName = $"{tileLayer.DisplayName} (focus stack merged)";

            this.projectService.CurrentProject.AssignUniqueLayerName(parentLayer, layerPrototype);
            layerPrototype.Origin = layerPrototype.Origin.Copy();

            var createdTileLayer = layerPrototype.CreateAdapter();

            // Managers are tried in the order the service returns them. The first that can serve
            // the source and returns true from OnCopyGrid ends the loop, so later managers are not
            // asked.
            var tileLayerManagers = MapsServices.GetServices<ITileLayerManager>();

            foreach (var tileLayerManager in tileLayerManagers)
            {
                if (tileLayerManager.CanServe(tileLayer))
                {
                    if (tileLayerManager.OnCopyGrid(tileLayer, createdTileLayer)) break;
                }
            }

            // These settings are applied after the grid copy, which received an adapter made
            // before them; the returned adapter is created after they are set.
            layerPrototype.Planes = 1;
            layerPrototype.IsGeneratedLayer = true;
            layerPrototype.Permissions = LayerPermission.Default;
            layerPrototype.Visible = true;

            parentLayer.Layers.Add(layerPrototype);

            return layerPrototype.CreateAdapter();
        }

        public void ProcessFocusStack(ITileLayer tileLayer, int channel, ITile tile, string outputPath)
        {
            var layer = tileLayer.GetTileLayerForAdapter();
            var tileData = tile.CreateAdapter();

            List<string> sourceImageFilenames = new List<string>();

            for (int plane = 0; plane < tileLayer.Planes; plane++)
            {
                // Every plane uses the last time frame, so with TimeFrames 3 each path names frame
                // 2. Paths are added in plane order, from 0 up to Planes - 1.
                int movieFrame = layer.TimeFrames - 1;

                string imagePath = layer.GetFullTileName(this.projectService.CurrentProject.FileSystemLocation,
                    tileData.GetImageFilename(channel, plane, movieFrame));

                sourceImageFilenames.Add(imagePath);
            }

            this.imageProcessingService.MergeFocusStack(sourceImageFilenames, outputPath);
        }
    }
}
