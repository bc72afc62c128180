/*
 * Exports layers from the current project into an existing or a newly created project. Both public
 * methods reject an empty layer list before doing any work. They then share one private routine
 * that unwraps the layers and builds an exporter from the injected factory, with its events wired
 * to the caller's callbacks. That routine runs the exporter with the histogram service and the
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.DataStructures;
using Maps.Plugins.Interfaces.Services;
using Maps.Common.Services;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using IHistogramService = Rendario.Applications.Perseus.Interfaces.IHistogramService;

namespace Maps.Plugins.Services
{
    public class LayerExportService : ILayerExportService
    {
        private ILayerExporterFactory layerExporterFactory;
        private IHistogramService histogramService => MapsServices.GetService<IHistogramService>();
        protected IProjectService projectService => MapsServices.GetService<IProjectService>();

        public LayerExportService(ILayerExporterFactory layerExporterFactory)
        {
            this.layerExporterFactory = layerExporterFactory;
        }

        /// <summary>
        /// The progress and description callbacks are called without null checks, so callers must
        /// supply both.
        /// </summary>
        public ExportLayersResult ExportLayersToProject(IProject projectToExportTo, List<ILayer> layersToExport, Action<double> updateProgressAction, Action<string> updateDescriptionAction, CancellationToken cancellation)
        {
            if (layersToExport.Count == 0)
            {
                throw new InvalidOperationException("Expected to export at least one layer!");
            }
            var outputProject = projectToExportTo.GetProjectFromAdapter();
            return ExportLayersToProject(outputProject, layersToExport, updateProgressAction, updateDescriptionAction, cancellation);
        }

        /// <summary>
        /// The empty-list check comes first, so no project is created when there is nothing to
        /// export. The new project is then created through the project service and becomes the
        /// export target.
        /// </summary>
        public ExportLayersResult ExportLayersToNewProject(string projectName, string projectLocation, List<ILayer> layersToExport, Action<double> updateProgressAction, Action<string> updateDescriptionAction, CancellationToken cancellation, bool addToProjectHistory = true)
        {
            if (layersToExport.Count == 0)
            {
                throw new InvalidOperationException("Expected to export at least one layer!");
            }
            updateDescriptionAction("Creating new project");
            var targetProject = projectService.NewProject(projectName, "", projectLocation, Guid.Empty, false, addToProjectHistory);
            return ExportLayersToProject(targetProject, layersToExport, updateProgressAction, updateDescriptionAction, cancellation);
        }

        /// <summary>
        /// A fresh exporter is made for each export. Its ProgressChanged passes ProgressPercentage
        /// straight through, and ActivityChanged reports the current layer's DisplayName after
        /// "Exporting: ".
        /// </summary>
        private ILayerExporter CreateLayerExporter(Action<double> updateProgressAction, Action<string> updateDescriptionAction)
        {
            var result = layerExporterFactory.Create();
            result.ProgressChanged += (o, e) => updateProgressAction(e.ProgressPercentage);
            result.ActivityChanged += (o, e) => updateDescriptionAction("Exporting: " + e.CurrentLayer.DisplayName);
            return result;
        }

        /// <summary>
        /// Adapters are unwrapped in the order given. The exporter reads them from
        /// projectService.CurrentProject and writes into targetProject.
        /// </summary>
        private ExportLayersResult ExportLayersToProject(PerseusProject targetProject, List<ILayer> layersToExport, Action<double> updateProgressAction, Action<string> updateDescriptionAction, CancellationToken cancellation)
        {
            updateDescriptionAction($"Starting export of {layersToExport.Count} layers");

            List<Rendario.Applications.Perseus.Project.ILayer> sourceLayers = layersToExport.Select(layer => layer.GetLayerForAdapter()).ToList();

            ILayerExporter layerExporter = CreateLayerExporter(updateProgressAction, updateDescriptionAction);

            return layerExporter.ExportLayers(projectService.CurrentProject, targetProject, sourceLayers, histogramService, cancellation);
        }
    }
}
