/*
 * Stores per-job time estimates and remaining times, plus a per-plugin flag for remaining-time
 * estimation, all guarded by one lock. Setters update a dictionary under the lock and then raise
 * JobTimeEstimationChanged and/or JobTimeRemainingChanged outside it. Reads of the remaining time
 * fall back to the estimate when no remaining time has been reported. UnregisterJobTimeEstimation
 * drops both values for a job.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.JobControl;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services.JobControl
{
    public class JobControlTimeEstimationService : IJobControlTimeEstimationService, IJobControlTimeEstimationContainerService
    {
        /// <summary>
        /// Initial estimate per job GUID; it is also the fallback for the remaining time.
        /// </summary>
        Dictionary<Guid, TimeSpan> jobTimeEstimations =
            new Dictionary<Guid, TimeSpan>();

        /// <summary>
        /// Latest reported remaining time per job GUID; it takes precedence over the estimate when
        /// read.
        /// </summary>
        Dictionary<Guid, TimeSpan> jobRemainingTimes =
            new Dictionary<Guid, TimeSpan>();

        Dictionary<Guid, bool> remainingTimeEstimationEnabledForPlugins =
            new Dictionary<Guid, bool>();

        public bool IsElapsedTimeEnabled { get; set; }

        public event EventHandler<JobTimeEstimationEventArgs> JobTimeEstimationChanged;

        public event EventHandler<JobTimeRemainingEventArgs> JobTimeRemainingChanged;

        /// <summary>
        /// Shared by all three dictionaries, so a read sees the estimate and the remaining time of
        /// a job together.
        /// </summary>
        private object lockObject = new object();

        public JobControlTimeEstimationService()
        {
            IsElapsedTimeEnabled = false;
        }

        public TimeSpan? GetJobTimeEstimation(Guid jobGuid)
        {
            lock (lockObject)
            {
                return
                    jobTimeEstimations.ContainsKey(jobGuid)
                        ? (TimeSpan?)jobTimeEstimations[jobGuid]
                        : null;
            }
        }

        public TimeSpan? GetJobRemainingTime(Guid jobGuid)
        {
            lock (lockObject)
            {
                // Example: after SetTimeEstimation(job, 10 min) and no SetTimeRemaining, this
                // returns 10 min. After SetTimeRemaining(job, 3 min) it returns 3 min. The nested
                // GetJobTimeEstimation takes the same lock again, which a Monitor allows on the
                // same thread.
                return
                    jobRemainingTimes.ContainsKey(jobGuid)
                        ? (TimeSpan?)jobRemainingTimes[jobGuid]
                        : GetJobTimeEstimation(jobGuid);
            }
        }

        /// <summary>
        /// Returns null when the plugin never set the flag.
        /// </summary>
        public bool? GetIsRemainingTimeEstimationEnabledForPlugin(Guid pluginGuid)
        {
            lock (lockObject)
            {
                if (!remainingTimeEstimationEnabledForPlugins.ContainsKey(pluginGuid))
                {
                    return null;
                }
                return remainingTimeEstimationEnabledForPlugins[pluginGuid];
            }
        }

        public void SetTimeEstimation(Guid jobGuid, TimeSpan estimatedTime)
        {
            lock (lockObject)
            {
                jobTimeEstimations[jobGuid] = estimatedTime;
            }
            // Events are raised after the lock is released, so handlers can call back into the
            // getters.
            JobTimeEstimationChanged?.Invoke(this, new JobTimeEstimationEventArgs(jobGuid));
            // The reported value comes from GetJobRemainingTime, so if a remaining time was
            // already set, that value is sent rather than the new estimate.
            JobTimeRemainingChanged?.Invoke(this, new JobTimeRemainingEventArgs(jobGuid, GetJobRemainingTime(jobGuid)));
        }

        public void SetTimeRemaining(Guid jobGuid, TimeSpan remainingTime)
        {
            lock (lockObject)
            {
                jobRemainingTimes[jobGuid] = remainingTime;
            }
            JobTimeRemainingChanged?.Invoke(this, new JobTimeRemainingEventArgs(jobGuid, remainingTime));
        }

        /// <summary>
        /// There is no removal; once set, the flag for a plugin is only ever flipped between true
        /// and false, so the getter never returns null again.
        /// </summary>
        private void SetIsRemainingTimeEstimationEnabledForPlugin(Guid pluginGuid, bool isEnabled)
        {
            lock (lockObject)
            {
                remainingTimeEstimationEnabledForPlugins[pluginGuid] = isEnabled;
            }
        }

        public void EnableRemainingTimeEstimationForPlugin(Guid pluginGuid)
        {
            SetIsRemainingTimeEstimationEnabledForPlugin(pluginGuid, true);
        }

        public void DisableRemainingTimeEstimationForPlugin(Guid pluginGuid)
        {
            SetIsRemainingTimeEstimationEnabledForPlugin(pluginGuid, false);
        }

        public void UnregisterJobTimeEstimation(Guid jobGuid)
        {
            lock (lockObject)
            {
                if (jobRemainingTimes.ContainsKey(jobGuid))
                {
                    jobRemainingTimes.Remove(jobGuid);
                }
                // Only the estimate's removal raises JobTimeEstimationChanged, and it is raised
                // inside the lock. Removing just a remaining time raises no event.
                if (jobTimeEstimations.ContainsKey(jobGuid))
                {
                    jobTimeEstimations.Remove(jobGuid);
                    JobTimeEstimationChanged?.Invoke(this, new JobTimeEstimationEventArgs(jobGuid));
                }
            }
        }
    }
}
