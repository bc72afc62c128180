/*
 * Saves the current project on a repeating timer and lets callers pause that timer with disposable
 * suspend tokens. Unless a timer is injected, the interval comes from the AutoSaveFrequency app
 * setting in seconds, and the timer starts in the constructor. Each suspend stops the timer and
 * records a Guid. The timer restarts only once every recorded suspend has been released and the
 * service is not disposed.
 */
namespace Maps.Plugins.Services
{
    using System;
    using System.Configuration;
    using System.Timers;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Common;
    using Maps.Common.Services;
    using Maps.Common.Services.Logging;
    using Maps.Common.SystemWrappers.Timer;
    using Maps.Plugins.Interfaces.Services;
    using System.Collections.Generic;

    /// <summary>
    /// The configuration element will need "AutoSaveFrequency"
    /// </summary>
    public class ProjectAutoSaveService : IProjectAutoSaveService
    {
        /// <summary>
        /// Timer to automatically save the project
        /// </summary>
        private readonly ITimer timer;

        private IProjectService projectService => MapsServices.GetService<IProjectService>();
        private static IAdapterLoggingService LoggingService => MapsServices.GetService<IAdapterLoggingService>();

        private bool isDisposed = false;

        private readonly Dictionary<Guid, string> suspendRequests = new Dictionary<Guid, string>();

        public ProjectAutoSaveService(ITimer autoSaveTimer = null)
        {
            if (autoSaveTimer == null)
            {
                this.timer = new Common.SystemWrappers.Timer.TimerWrapper(this.GetAutoSaveFrequencyFromConfigInMilliseconds()) { AutoReset = true, Enabled = true };
            }
            else
            {
                // for unit tests
                this.timer = autoSaveTimer;
            }

            this.timer.Elapsed += this.AutoSave;
            this.timer.Start();
        }

        /// <summary>
        /// Gets the "AutoSaveFrequency" from the global app.config file.
        /// </summary>
        /// <returns></returns>
        public double GetAutoSaveFrequencyFromConfigInMilliseconds()
        {
            string configSetting = "AutoSaveFrequency";
            double autoSaveTimeValue;
            // Example: "45" gives 45000 ms, while a missing, unparsable, zero or negative value
            // falls back to 30 seconds, or 30000 ms. Parsing follows the current culture.
            if (double.TryParse(ConfigurationManager.AppSettings[configSetting], out autoSaveTimeValue) &&
                autoSaveTimeValue > 0)
            {
                return TimeSpan.FromSeconds(autoSaveTimeValue).TotalMilliseconds;
            }
            else
            {
                return TimeSpan.FromSeconds(30).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Perform automatic project save
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AutoSave(object sender, ElapsedEventArgs e)
        {
            // With no project service or no open project the tick does nothing. Exceptions from
            // saving are logged, so they do not escape the timer callback.
            if (projectService?.CurrentProject != null)
            {
                try
                {
                    projectService.SaveProject(true, false);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Project auto-save failed with exception", Originator.FprPlugin, ex);
                }
            }
        }

        public IDisposable SuspendProjectAutoSave(string descriptionWhy)
        {
            lock (suspendRequests)
            {
                timer.Stop();

                var lockGuid = System.Guid.NewGuid();
                // The DisposableLock receives the Guid and CheckForResume as its callback;
                // stopping and registering happen under the same lock as the resume check.
                var unlock = new DisposableLock(lockGuid, CheckForResume);
                suspendRequests.Add(lockGuid, descriptionWhy);

                return unlock;
            }
        }

        private void CheckForResume(Guid suspendLockId)
        {
            lock (suspendRequests)
            {
                // An unknown or already released Guid is ignored, so releasing the same token
                // twice cannot restart the timer early. Example: after suspends A and B, releasing
                // A leaves one pending and the timer stopped; releasing B empties the dictionary
                // and restarts it.
                if (suspendRequests.ContainsKey(suspendLockId))
                {
                    suspendRequests.Remove(suspendLockId);
                    if (suspendRequests.Count == 0 && !isDisposed)
                    {
                        timer.Start();
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Set so that a suspend released after disposal does not start the disposed timer.
                isDisposed = true;
                this.timer.Dispose();
            }
        }
    }
}
