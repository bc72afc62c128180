/*
 * Stops a running acquisition job and tells the user when the available disk space reported by the
 * current project drops to a minimum. Initialize subscribes to the project watcher's tile changes.
 * A tile newly marked acquired while the job runs triggers a space check, and a low reading queues
 * the stop and the message on the thread pool.
 */
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using System.Configuration;
using Rendario.Applications.Perseus.Interfaces;
using System.Threading;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Services
{
    public class DiskSpaceMonitor : Maps.Plugins.Interfaces.Services.IDiskSpaceMonitor
    {
        private readonly Common.PerseusBase.IAcquisitionJobDirector jobDirector;
        private readonly IProjectWatcher projectWatcher;
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        private Rendario.Applications.Perseus.Interfaces.IProjectService projectService => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IProjectService>();

        /// <summary>
        /// The default threshold is 300 × 1024 × 1024 = 314,572,800, compared directly against
        /// GetAvailableDiskSpace.
        /// </summary>
        private readonly long minFreeDiskSpace = (300L * 1024 * 1024);

        private const string acquiredPropertyName = "Acquired";

        public DiskSpaceMonitor(Common.PerseusBase.IAcquisitionJobDirector jobDirector, 
            Rendario.Applications.Perseus.Interfaces.IProjectWatcher projectWatcher)
        {
            // An app setting named MinFreeDiskSpace overrides the default; a non-numeric value
            // makes long.Parse throw, so the constructor fails.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["MinFreeDiskSpace"]))
            {
                this.minFreeDiskSpace = long.Parse(ConfigurationManager.AppSettings["MinFreeDiskSpace"]);
            }

            this.jobDirector = jobDirector;
            this.projectWatcher = projectWatcher;
        }

        /// <summary>
        /// Must be called before any check happens, since the constructor does not subscribe.
        /// </summary>
        public void Initialize()
        {
            projectWatcher.TileChanged += watcher_TileChanged;
        }

        private void watcher_TileChanged(object sender, TileChangedEventArgs e)
        {
            // The cheap checks come first, so the disk is queried only for Acquired changes to an
            // acquired tile while a job runs.
            if (acquiredPropertyName.Equals(e.PropertyName) && e.TileData.Acquired && JobIsRunning() && DiskSpaceBelowMin()) 
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    StopJobDueToLowDiskSpace();
                });
            }
        }

        private void StopJobDueToLowDiskSpace()
        {
            jobDirector.Stop();

            dialogService.ShowMessage("Disk Space Low",
                "Job stopped due to low disk space. Please free up space before continuing.",
                Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok,
                Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Info);
        }

        private bool DiskSpaceBelowMin()
        {
            // At exactly the threshold the job is stopped as well.
            return projectService.CurrentProject.GetAvailableDiskSpace() <= minFreeDiskSpace;
        }

        private bool JobIsRunning()
        {
            return jobDirector.State == JobState.Running;
        }
    }
}
