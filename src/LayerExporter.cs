/*
 * Copies a list of layers from a source project into a target project and saves the target,
 * reporting progress and the current layer through events. ExportLayers first validates the whole
 * list with CanExportLayers. For each layer it then recreates the parent group chain in the
 * target, clones the layer, inserts the clone at the top of its group and copies channel
 * histograms. It then lets the matching tile layer manager and every registered export handler
 * react. Progress is shared state: percentage grows by an equal share per finished layer, and
 * clone progress is scaled into the current share.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.DataStructures;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using EventArgs = System.EventArgs;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;
using IMultiChannelVisibleLayer = Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Clones layers from one project into another, rebuilding their group path and copying channel
    /// histograms. Instances keep state between calls; errorMessage is cleared by each check.
    /// </summary>
    public class LayerExporter : ILayerExporter
    {   
        /// <summary>
        /// Tile layer managers are searched in order, and the first whose CanServe accepts a layer
        /// handles its checks and its export.
        /// </summary>
        private readonly IEnumerable<ITileLayerManager> tileLayerManagerList;
        private double percentage;
        private double layerPercentage;
        /// <summary>
        /// Set by CanExportLayers to the manager found for the last tile layer it checked;
        /// ExportLayers looks managers up again instead of reading it.
        /// </summary>
        private ITileLayerManager foundManagerForLayer;

        private IConfigurationProvider configurationProvider => MapsServices.GetService<IConfigurationProvider>();
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private StringBuilder errorMessage = new StringBuilder();


        public LayerExporter(IEnumerable<ITileLayerManager> tileLayerManagerList)
        {
            this.tileLayerManagerList = tileLayerManagerList;
        }

        public ExportLayersResult ExportLayers(PerseusProject sourceProject, PerseusProject targetProject,
                                               List<ILayer> layersToExport,
                                               IHistogramService histogramService,
                                               CancellationToken cancellation)
        {
            percentage = 0;
            // Gives each layer an equal share, so 4 layers get 25 each. An empty list gives
            // positive infinity, which is never used because the loop does not run, and the target
            // is still saved with a Success result.
            layerPercentage = 100 / (double)layersToExport.Count();

            // The checks run before any layer is cloned, so a refusal leaves the target untouched.
            if (!CanExportLayers(targetProject, layersToExport))
            {
                return new ExportLayersResult(targetProject.CreateAdapter(),
                                              ExportLayersResult.ExportState.Fail,
                                              new Exception(errorMessage.ToString()));
            }

            try
            {
                foreach (var layer in layersToExport)
                {
                    OnActivityChanged(layer);

                    // Resolved before the clone so the group chain exists in the target; null
                    // means the layer sits at the project root.
                    ILayerGroup parentGroup = FindTargetGroup(sourceProject, targetProject, layer);

                    // The cast cannot fail here, because CanExportLayers refused any layer that is
                    // not an ICloneableLayer.
                    var cloneableLayer = layer as ICloneableLayer;

                    // Checked once per layer before cloning; Clone receives the same token and may
                    // throw the same exception midway.
                    cancellation.ThrowIfCancellationRequested();

                    try
                    {
                        // Built per layer around the target project and handed to the tile manager
                        // and to every export handler for this layer.
                        var layerConfigurationProvider = new ConfigurationProvider(targetProject, configurationProvider);

                        // Subscribed only for this clone and removed in the finally block, so one
                        // layer's progress never reaches the next.
                        cloneableLayer.CloneProgressChanged += cloneableLayer_CloneProgressChanged;

                        ILayer clone = cloneableLayer.Clone(sourceProject, targetProject, parentGroup, cancellation);

                        clone.IsSelected = false;

                        var clonedGroup = clone as LayerGroup;
                        // A cloned group goes to the top of its parent or of the project's root
                        // groups; a group whose display name already exists in the target is
                        // skipped entirely.
                        if (clonedGroup != null)
                        {
                            var existingGroup = targetProject.FindLayer(clonedGroup.DisplayName);
                            if (existingGroup == null)
                            {
                                if (parentGroup != null)
                                {
                                    parentGroup.Layers.Insert(0, clone);
                                }
                                else
                                {
                                    targetProject.LayerGroups.Insert(0, clonedGroup);
                                }
                            }
                            else
                            {
                                // Skips the histogram, manager, handler and progress steps; the
                                // finally block still unhooks the progress handler.
                                continue;
                            }
                        }
                        else
                        {
                            // Clones that are not groups are inserted at index 0 of the parent
                            // found above.
                            parentGroup.Layers.Insert(0, clone);
                        }

                        CopyHistogram(targetProject, cloneableLayer, clone, histogramService);

                        if (cloneableLayer is TileLayer)
                        {
                            var sourceTileLayer = Adapters.CreateAdapter(cloneableLayer as TileLayer);
                            var clonedTileLayer = Adapters.CreateAdapter(clone as TileLayer);

                            // Takes the first manager that can serve the source layer; if none can
                            // now, the tile-specific export step is skipped.
                            var managerForLayer = tileLayerManagerList.FirstOrDefault(manager => manager.CanServe(sourceTileLayer));
                            managerForLayer?.OnExportLayer(sourceTileLayer, clonedTileLayer, layerConfigurationProvider);
                        }

                        // Lets allow even non TileLayers to do some work on export

                        IEnumerable<ILayerExportHandler> handlers = MapsServices.GetServices<ILayerExportHandler>();
                        // Every registered handler runs for every exported layer, tile layer or
                        // not, with adapters of the source and the clone.
                        foreach (var handler in handlers)
                        {
                            handler.OnExportLayer(Adapters.CreateAdapter(layer), Adapters.CreateAdapter(clone), layerConfigurationProvider);
                        }

                        // Completes this layer's share: with 25 per layer, the second finished
                        // layer reports 50.
                        percentage += layerPercentage;
                        OnProgressChanged(percentage);
                    }
                    finally
                    {
                        cloneableLayer.CloneProgressChanged -= cloneableLayer_CloneProgressChanged;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Layers cloned before the cancellation stay in the in-memory target project,
                // which is not saved on this path.
                return new ExportLayersResult(targetProject.CreateAdapter(),
                                              ExportLayersResult.ExportState.Cancel,
                                              ex);
            }

            // Reached only when every layer was handled without cancellation; other exceptions
            // propagate before the save.
            projectService.SaveProject(targetProject, saveToFile: true, updateLastSave: false);

            return new ExportLayersResult(targetProject.CreateAdapter(),
                                          ExportLayersResult.ExportState.Success);
        }

        /// <summary>
        /// Channels are paired by index, so the histogram of source channel i is exported under the
        /// guid of destination channel i; layers without channels are left alone.
        /// </summary>
        private void CopyHistogram(PerseusProject targetProject, ICloneableLayer layer, ILayer clone, IHistogramService histogramService)
        {
            var multiChannelSrc = layer as IMultiChannelVisibleLayer;
            if (multiChannelSrc != null)
            {
                var multiChannelDest = clone as IMultiChannelVisibleLayer;
                if (multiChannelDest != null)
                {
                    for (int i = 0; i < multiChannelSrc.ChannelDefinitions.Count; i++)
                    {
                        var channelDefinitionSrc = multiChannelSrc.ChannelDefinitions[i];
                        var channelDefinitionDest = multiChannelDest.ChannelDefinitions[i];

                        histogramService.ExportHistogramToProject(channelDefinitionSrc.Guid, targetProject, channelDefinitionDest.Guid);
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first failing layer and leaves a single message line; a null target skips
        /// the duplicate-guid test.
        /// </summary>
        public bool CanExportLayers(PerseusProject targetProject, List<ILayer> layersToExport)
        {
            errorMessage.Clear();
            foreach (var layer in layersToExport)
            {
                if (!(layer is ICloneableLayer))
                {
                    errorMessage.Append("Layer '" + layer.DisplayName + "' does not support exports.\r\n");
                    return false;
                }

                if (targetProject != null && targetProject.FindLayer(layer.Guid) != null)
                {
                    errorMessage.Append("It is not possible to export layer '" + layer.DisplayName + "'. The layer already exists in the target project.\r\n");
                    return false;
                }

                if (layer is TileLayer)
                {
                    var tileLayer = layer as TileLayer;
                    var tileLayerAdapter = tileLayer.CreateAdapter();
                    // Uses the same first-match rule as the export loop.
                    foundManagerForLayer = tileLayerManagerList.FirstOrDefault(manager => manager.CanServe(tileLayerAdapter));

                    if (foundManagerForLayer == null)
                    {
                        errorMessage.Append("It is not possible to export layer '" + layer.DisplayName + "'. The manager for the layer is not found in available plugins.\r\n");
                        return false;
                    }

                    if (!foundManagerForLayer.CanBeExported(tileLayerAdapter))
                    {
                        errorMessage.Append("It is not possible to export layer '" + layer.DisplayName + "'. The export is not allowed by the layer manager.\r\n");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the target group that matches the layer's immediate source parent, creating
        /// missing groups from the outermost ancestor inward; returns null when the layer has no
        /// parent.
        /// </summary>
        private ILayerGroup FindTargetGroup(PerseusProject sourceProject, PerseusProject targetProject, ILayer layer)
        {
            // search for source parent groups all the way up the tree
            var sourceParent = sourceProject.FindParentLayer(layer);
            if (sourceParent == null) return null;

            // when we reached a parent group that does not exist in the target check its target's parent and so on ...
            var nestedParentStack = BuildNestedParentStack(sourceProject, sourceParent);
            ILayerGroup targetGroup = null;
            // Each pass handles one level and passes the group it returns in as the parent for the
            // next level.
            while (nestedParentStack.Count > 0)
            {
                targetGroup = CopyNestedTargetGroup(nestedParentStack, targetProject, targetGroup);
            }

            return targetGroup; // return last created or found target group
        }

        /// <summary>
        /// Groups are matched by display name in the target. A missing LayerGroup is copied without
        /// a new guid or its data location, given a unique name, and attached to parentGroup or to
        /// the project root.
        /// </summary>
        private ILayerGroup CopyNestedTargetGroup(Stack<ILayerGroup> nestedParentStack, PerseusProject targetProject, ILayerGroup parentGroup = null)
        {
            ILayerGroup result;
            var group = nestedParentStack.Pop();

            // create the group in the target if it does not exist
            if (group is LayerGroup && targetProject.FindLayer(group.DisplayName) == null)
            {
                string name = targetProject.GetUniqueLayerName(parentGroup, group.DisplayName, true, null);
                result = (group as LayerGroup).Copy(createGuid: false, keepDataLocation: false);
                result.DisplayName = name;
                // Called with the future parent before the group is attached to it.
                targetProject.UpdateProjectFileSystemPath(parentGroup, result);

                // add newly created group to parent or project
                if (parentGroup != null) parentGroup.Layers.Add(result);
                else targetProject.LayerGroups.Add(result as LayerGroup);
            }
            // reutrn existing layer in target
            else result = targetProject.FindLayer(group.DisplayName) as ILayerGroup;
            return result;
        }

        /// <summary>
        /// The nearest parent is pushed first and the root last, so popping yields the root first:
        /// for a layer in Root/Sub the pops give Root, then Sub.
        /// </summary>
        private Stack<ILayerGroup> BuildNestedParentStack(PerseusProject sourceProject, ILayerGroup parentGroup)
        {
            var nestedParentStack = new Stack<ILayerGroup>();
            while (parentGroup != null)
            {
                nestedParentStack.Push(parentGroup);
                
                parentGroup = sourceProject.FindParentLayer(parentGroup);
            }
 
            return nestedParentStack;
        }

        #region Events

        public event EventHandler<ExportLayersProgressChangedEventArgs> ProgressChanged;
        private void OnProgressChanged(double percentage)
        {
            ProgressChanged?.Invoke(this, new ExportLayersProgressChangedEventArgs(percentage));
        }

        public event EventHandler<ExportLayersCurrentActivityChangedEventArgs> ActivityChanged;
        private void OnActivityChanged(ILayer currentLayer)
        {
            ActivityChanged?.Invoke(this, new ExportLayersCurrentActivityChangedEventArgs(currentLayer));
        }

        /// <summary>
        /// Maps a clone's 0–100 progress into the current share: with 25 per layer, 50 already done
        /// and a clone at 40, it reports 50 + 0.4 × 25 = 60.
        /// </summary>
        private void cloneableLayer_CloneProgressChanged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<double> e)
        {
            OnProgressChanged(percentage + (e.Data / 100) * layerPercentage);
        }

        #endregion
    }

    /// <summary>
    /// Carries the cumulative export percentage reported through ProgressChanged.
    /// </summary>
    public class ExportLayersProgressChangedEventArgs : EventArgs
    {
        public ExportLayersProgressChangedEventArgs(double percentage)
        {
            ProgressPercentage = percentage;
        }

        /// <summary>
        /// Gets the progress percentage.
        /// </summary>
        public double ProgressPercentage { get; private set; }

    }

    /// <summary>
    /// Names the layer that ExportLayers has just started, raised before its group lookup and
    /// clone.
    /// </summary>
    public class ExportLayersCurrentActivityChangedEventArgs : EventArgs
    {
        public ExportLayersCurrentActivityChangedEventArgs(ILayer layer)
        {
            CurrentLayer = layer;
        }

        /// <summary>
        /// Gets the current layer.
        /// </summary>
        public ILayer CurrentLayer { get; private set; }

    }
}
