/*
 * Keeps a two-way index between projects and their tile layers, built from the layer manager. It
 * is refreshed when the current project changes, a layer is added or a tile layer's display name
 * changes. Both dictionaries are static, so every instance reads and writes the same index, while
 * each instance subscribes its own handlers. Entries are only added and never removed, so layers
 * of earlier projects stay queryable after a project switch.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class InfoService : IInfoService
    {
        /// <summary>
        /// A layer keeps the first project it was recorded under, and later records for the same
        /// key are skipped.
        /// </summary>
        private static readonly Dictionary<TileLayerInfo, ProjectInfo> layerToProject = new Dictionary<TileLayerInfo, ProjectInfo>();
        private static readonly Dictionary<ProjectInfo, HashSet<TileLayerInfo>> projectToLayers = new Dictionary<ProjectInfo, HashSet<TileLayerInfo>>();
        private readonly IProjectService projectService;
        private readonly ILayersManagerService layersManagerService;
        public InfoService(IProjectService projectService, ILayersManagerService layersManagerService)
        {
            this.projectService = projectService;
            this.layersManagerService = layersManagerService;
            projectService.CurrentProjectChanged += ProjectOrLayerChanged;
            layersManagerService.LayerAdded += this.LayersManagerService_LayerAdded;
            layersManagerService.TileLayerPropertyChanged += this.LayersManagerService_TileLayerPropertyChanged;
        }
        private void AddRecordsForCurrentProject()
        {
            List<TileLayerInfo> tileLayersInfo = new List<TileLayerInfo>();
            foreach (var tileLayer in layersManagerService.GetAllLayers().OfType<ITileLayer>())
            {
                tileLayersInfo.Add(new TileLayerInfo(tileLayer.Guid, tileLayer.DisplayName));
            }
            // A new ProjectInfo is built on each call, so it finds the existing entry only if
            // ProjectInfo equality matches instances with the same content.
            ProjectInfo projectInfo = new ProjectInfo(projectService.CurrentProject.Guid, projectService.CurrentProject.DisplayName);
            if (!projectToLayers.ContainsKey(projectInfo))
            {
                projectToLayers.Add(projectInfo, new HashSet<TileLayerInfo>(tileLayersInfo));
            }
            else
            {
                foreach (var layerInfo in tileLayersInfo)
                {
                    projectToLayers[projectInfo].Add(layerInfo);
                }
            }
            foreach (var layerInfo in tileLayersInfo)
            {
                if (!layerToProject.ContainsKey(layerInfo))
                {
                    layerToProject.Add(layerInfo, projectInfo);
                }
            }
        }
        private void UpdateTileLayer(ITileLayer tileLayer)
        {
            // A layer not recorded yet, for example one loaded before this service was created and
            // renamed before any add or project change, is recorded now with its new name.
            TileLayerInfo layerInfo = layerToProject.Keys.FirstOrDefault(x => x.Guid == tileLayer.Guid);
            if (layerInfo == null)
            {
                AddRecordsForCurrentProject();
                return;
            }
            // Renames the stored key object in place and leaves the layer's project mapping
            // unchanged.
            layerInfo.DisplayName = tileLayer.DisplayName;
        }
        private void LayersManagerService_TileLayerPropertyChanged(object sender, TileLayerChangeEventArgs e)
        {
            if (e.TileLayer != null)
            {
                // Only display-name changes are tracked, and other property changes are ignored.
                if (e.PropertyName == nameof(ILayer.DisplayName))
                {
                    this.UpdateTileLayer(e.TileLayer);
                }
            }
        }
        private void LayersManagerService_LayerAdded(object sender, LayerEventArgs e)
        {
            if (e.Layer is ITileLayer)
            {
                AddRecordsForCurrentProject();
            }
        }
        private void ProjectOrLayerChanged(object sender, EventArgs e)
        {
            AddRecordsForCurrentProject();
        }

        public ProjectInfo GetProjectInfo(TileLayerInfo layerInfo)
        {
            if (layerToProject.ContainsKey(layerInfo))
            {
                return layerToProject[layerInfo];
            }
            return null;
        }

        public List<TileLayerInfo> GetTileLayersInfo(ProjectInfo projectInfo)
        {
            if (projectToLayers.ContainsKey(projectInfo))
            {
                // Returns a copy, so callers cannot change the stored set.
                return projectToLayers[projectInfo].ToList();
            }
            return new List<TileLayerInfo>();
        }
    }
}
