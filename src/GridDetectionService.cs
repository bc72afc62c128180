/*
 * Tracks grid square detections as GridSquaresLayer children of tile layers in the current
 * project. AddSquaresDetectedOnLayer attaches such a child, and ClearSquaresDetected deletes its
 * annotation layers and then the child itself while reporting progress; both raise
 * GridTileLayersChanged. GetGridTileLayers lists the tile layers that have such a child, and
 * ApplyGridMaskAsync reshapes a layer with the square points of a grid layer. Activate and
 * IsActive keep a separate set of plugin Guids.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IHistogramService = Rendario.Applications.Perseus.Interfaces.IHistogramService;

namespace Maps.Plugins.Services
{
    public class GridDetectionService : IGridDetectionService
    {
        private IHistogramService histogramService => MapsServices.GetService<IHistogramService>();
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();
        private ILayerLockService layerLockService => MapsServices.GetService<ILayerLockService>();

        /// <summary>
        /// Plugin Guids passed to Activate, kept free of duplicates by the check in Activate.
        /// </summary>
        private List<Guid> pluginGuids;

        public GridDetectionService()
        {
            this.pluginGuids = new List<Guid>();
        }

        /// <summary>
        /// Whether Activate has been called with this plugin Guid.
        /// </summary>
        public bool IsActive(Guid pluginGuid)
        {
            return this.pluginGuids.Contains(pluginGuid);
        }

        public void Activate(Guid pluginGuid)
        {
            if (!this.pluginGuids.Contains(pluginGuid))
            {
                this.pluginGuids.Add(pluginGuid);
            }
        }

        public IList<ITileLayer> GetGridTileLayers()
        {
            IEnumerable<TileLayer> gridLayers = this.projectService.CurrentProject.AllLayers<TileLayer>(false).Where(p => IsTileLayerWithSquaresDetected(p));
            IList<ITileLayer> result = new List<ITileLayer>();

            foreach (var gridLayer in gridLayers)
            {
                var gridAdapter = new TileLayerAdapter(gridLayer, this.projectService.CurrentProject);
                result.Add(gridAdapter);
            }
            return result;
        }

        /// <summary>
        /// Adds a new squares layer without removing an existing one. The lookups below use Single
        /// and SingleOrDefault, so a second GridSquaresLayer on the same tile layer makes them
        /// throw, and earlier squares must be cleared first.
        /// </summary>
        public void AddSquaresDetectedOnLayer(Guid tileLayerGuid, IEnumerable<FovRectangle> detectedGrids)
        {
            TileLayer tileLayer = this.projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;
            GridSquaresLayer squaresLayer = new GridSquaresLayer(tileLayer, detectedGrids);
            this.projectService.CurrentProject.AssignUniqueLayerName(tileLayer, squaresLayer);
            tileLayer.Layers.Add(squaresLayer);
            OnGridTileLayersChanged();
        }

        public bool IsLayerWithDetectedSquares(Guid tileLayerGuid)
        {
            TileLayer tileLayer = this.projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;
            return IsTileLayerWithSquaresDetected(tileLayer);
        }

        /// <summary>
        /// Extends the caller's progress total by one step per square plus one for the squares
        /// layer, and returns the new total for later steps. With initMaxProgress 2 and three
        /// squares the total becomes 6, and the reports go 0/6, then 1/6 to 3/6, then 4/6. A layer
        /// without squares returns the total unchanged.
        /// </summary>
        public double ClearSquaresDetected(Guid tileLayerGuid, Action<double, string> updateProgress, double initMaxProgress)
        {
            TileLayer tileLayer = this.projectService.CurrentProject.FindLayer(tileLayerGuid) as TileLayer;

            if (!IsTileLayerWithSquaresDetected(tileLayer))
                return initMaxProgress;

            int currentProgress = 0;

            GridSquaresLayer gridSquaresLayer = (tileLayer.Layers.Single(x => x is GridSquaresLayer) as GridSquaresLayer);

            initMaxProgress += (gridSquaresLayer.Layers.Count + 1); // squares + sub layer

            if (updateProgress is not null) updateProgress(currentProgress / initMaxProgress, "Clearing previous squares detected...");

            MapsServices.GetService<ISelectionServiceHandler>().Select(tileLayer, false);

            // The children are copied to a list first so the loop does not run over Layers while
            // deletions change it. Cast throws if any child is not an AnnotationLayer.
            foreach (AnnotationLayer annotation in gridSquaresLayer.Layers.Cast<AnnotationLayer>().ToList())
            {
                layersManagerService.DeleteLayer(annotation.CreateAdapter());
                currentProgress++;
                // The message names the square just deleted.
                if (updateProgress is not null) updateProgress(currentProgress / initMaxProgress, $"Deleting square detected n°{currentProgress}");
            }

            layersManagerService.DeleteLayer(gridSquaresLayer.CreateAdapter());

            currentProgress++;

            if (updateProgress is not null) updateProgress(currentProgress / initMaxProgress, $"Deleting {gridSquaresLayer.DisplayName}");

            OnGridTileLayersChanged();
            return initMaxProgress;
        }

        /// <summary>
        /// A null grid layer applies the mask with no squares argument. Otherwise both layers must
        /// be found in the project or nothing happens, and a waiting dialog stays open until the
        /// masking finishes. The square points passed are null if the grid layer has no squares
        /// layer.
        /// </summary>
        public async Task ApplyGridMaskAsync(ITileLayer sourceTileLayer, ITileLayer sourceGridTileLayer)
        {
            var projLayer = this.projectService.CurrentProject.FindLayer(sourceTileLayer.Guid) as TileLayer;
            if (sourceGridTileLayer is null)
                await projLayer.ApplyGridMask();
            else
            {
                var gridLayer = this.projectService.CurrentProject.FindLayer(sourceGridTileLayer.Guid) as TileLayer;
                if (gridLayer is not null && projLayer is not null)
                {
                    using (var waitingDialog = dialogService.ShowWaitingDialog("Updating Shape", "Updating tile layer shape. Please wait..."))
                        await projLayer.ApplyGridMask(GetDetectedSquares(gridLayer));
                }
            }
        }

        private bool IsTileLayerWithSquaresDetected(TileLayer tileLayer)
        {
            // Zero matches give false and one gives true; SingleOrDefault throws if there are two.
            return tileLayer.Layers.SingleOrDefault(x => x is GridSquaresLayer) is not null;
        }

        private List<List<Point>> GetDetectedSquares(TileLayer parentLayer)
        {
            return (parentLayer.Layers.SingleOrDefault(x => x is GridSquaresLayer) as GridSquaresLayer)?.DetectedGridsPoints;
        }

        private void OnGridTileLayersChanged()
        {
            GridTileLayersChanged?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler GridTileLayersChanged;
    }
}
