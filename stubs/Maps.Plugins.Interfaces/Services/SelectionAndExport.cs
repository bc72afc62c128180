// Stand-in for the plug-in SDK's selection, layer merging and layer export contracts
// (Maps.Plugins.Interfaces.Services), the export result (Maps.Plugins.Interfaces.DataStructures) and
// the export handler role of a plug-in (Maps.Plugins.Interfaces).
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Interfaces.DataStructures;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>The layer and tile selection as plug-ins see it.</summary>
    public interface ISelectionService
    {
        void SelectLayer(ILayer layer);
        ILayerGroup SelectParentLayer(ILayer layer);
        void SelectTile(ITile tile, bool append);
        void SelectTiles(IEnumerable<ITile> tiles, bool append);
        void ClearSelectedTiles();
        IList<ILayer> SelectedLayers { get; }
        IList<ITile> SelectedTiles { get; }
        ILayer CurrentLayer { get; }
        IList<ITile> CurrentTiles { get; }
        event EventHandler CurrentLayerChanged;
        event EventHandler CurrentTilesChanged;
        event EventHandler SelectedLayersChanged;
        event EventHandler SelectedTilesChanged;
    }

    public interface ILayerMergingService
    {
        void MergeLayers(IList<ILayer> layersToMerge);
        bool CanMergeLayers(IList<ILayer> layersToMerge, out string reason);
    }

    public interface ILayerExportService
    {
        ExportLayersResult ExportLayersToProject(IProject projectToExportTo, List<ILayer> layersToExport, Action<double> updateProgressAction,
            Action<string> updateDescriptionAction, CancellationToken cancellation);

        ExportLayersResult ExportLayersToNewProject(string projectName, string projectLocation, List<ILayer> layersToExport, Action<double> updateProgressAction,
            Action<string> updateDescriptionAction, CancellationToken cancellation, bool addToProjectHistory = true);
    }
}

namespace Maps.Plugins.Interfaces.DataStructures
{
    public class ExportLayersResult
    {
        public enum ExportState { Success, Fail, Cancel }

        public ExportLayersResult(IProject project, ExportState state, Exception exception = null)
        {
            Project = project;
            State = state;
            Exception = exception;
        }

        /// <summary>The project the layers were exported to.</summary>
        public IProject Project { get; }
        public ExportState State { get; }
        /// <summary>Why the export failed or stopped; null on success.</summary>
        public Exception Exception { get; }
    }
}

namespace Maps.Plugins.Interfaces
{
    /// <summary>A plug-in told of each layer exported to another project, with its clone there.</summary>
    public interface ILayerExportHandler
    {
        void OnExportLayer(ILayer sourceLayer, ILayer exportedLayer, Services.IConfigurationProvider configurationProvider);
    }
}
