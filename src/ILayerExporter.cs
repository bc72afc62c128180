/*
 * Declares a contract for exporting a list of layers from a source Perseus project into a target
 * project. The export receives a histogram service and a cancellation token. The result comes back
 * as an ExportLayersResult. CanExportLayers lets callers ask beforehand whether the layers fit the
 * target project. The two events report progress and the current activity.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces.DataStructures;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Interface for exporting layers between
    /// Perseus projects.
    /// </summary>
    public interface ILayerExporter
    {
        ExportLayersResult ExportLayers(
            PerseusProject sourceProject,
            PerseusProject targetProject,
            List<ILayer> layersToExport,
            IHistogramService histogramService,
            CancellationToken cancellation);

        bool CanExportLayers(
            PerseusProject targetProject, 
            List<ILayer> layersToExport);

        event EventHandler<ExportLayersProgressChangedEventArgs> ProgressChanged;
        event EventHandler<ExportLayersCurrentActivityChangedEventArgs> ActivityChanged;
    }
}
