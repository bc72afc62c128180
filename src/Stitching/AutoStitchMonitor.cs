using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Data;
using Maps.Common;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Services.Stitching
{
    /// <summary>
    /// Queues a stitch job for each tile layer when its acquisition job completes; dispose it to
    /// detach from the job director.
    /// </summary>
    public class AutoStitchMonitor : IDisposable
    {
        private bool disposedValue = false;
        private readonly IStitchingService stitchingService = MapsServices.GetService<IStitchingService>();
        private readonly IAcquisitionJobDirector jobDirector = MapsServices.GetService<IAcquisitionJobDirector>();
        private readonly IConfigurationService configurationService = MapsServices.GetService<IConfigurationService>();
        private readonly IProjectService projectService = MapsServices.GetService<IProjectService>();

        public AutoStitchMonitor()
        {
            jobDirector.JobCompleted += JobDirector_JobCompleted;
        }

        private void JobDirector_JobCompleted(object sender, JobEventArgs e)
        {
            // Only acquisition jobs count, and tile preview jobs are excluded.
            if (e.Job is IAcquisitionJob)
            {
                if (!(e.Job is ITilePreviewJob))
                {
                    if (e.Job is ISingleAcquisitionJob singleAcquisitionJob)
                    {
                        QueueAutoStitchJob(singleAcquisitionJob.TileLayerGuid);
                    }
                    else if (e.Job is IMultiAcquisitionJob multiAcquisitionJob)
                    {
                        // A multi-layer job queues each layer separately, under the same settings
                        // checks.
                        foreach (var guid in multiAcquisitionJob.TileLayerGuids)
                        {
                            QueueAutoStitchJob(guid);
                        }
                    }
                }
            }
        }

        private void QueueAutoStitchJob(Guid tileLayerGuid)
        {
            var stitchingSettings = configurationService.GetSettings<IStitchingSettings>();
            bool autoStitch = stitchingSettings.Autostitch;
            bool customStitching = stitchingSettings.StitchingPreset == StitchingPreset.Custom;
            // The layer must exist in the current project and be a TileLayer; otherwise layer is
            // null (deleted, its project closed, or not a tile layer) and nothing is queued.
            var layer = projectService.CurrentProject?.FindLayer(tileLayerGuid) as TileLayer;

            // Stitches only when autostitch is on, the layer is found, both overlaps are
            // non-negative, the preset is not Custom, and the layer allows it.
            if (autoStitch && layer != null && layer.OverlapHorizontal.RawValue >= 0 && layer.OverlapVertical.RawValue >= 0 && !customStitching && !layer.DisableAutoStitching)
            {
                stitchingService.QueueStitchJob(Adapters.CreateAdapter(layer));
            }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Unsubscribes only on explicit dispose; the job director would otherwise keep
                    // this monitor alive and keep queueing jobs.
                    jobDirector.JobCompleted -= JobDirector_JobCompleted;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
