/*
 * Base for managers that persist jobs of type T in project data, keyed by the plugin GUID and the
 * job GUID. Loading reads the stored T and passes it through the subclass's InitializeJob; saving
 * and removing write or delete under the same keys. Jobs that implement IDisposable are disposed
 * on DisposeJob and RemoveJob.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.JobEngine
{
    public abstract class JobManagerBase<T> : IJobManager where T : IPersistableJob
    {
        private readonly IConfigurationProvider configurationProvider;

        public Guid PluginGuid { get; protected set; }

        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            PluginGuid = pluginGuid;
            this.configurationProvider = configurationProvider;
        }

        public virtual bool CanServe(IJob job)
        {
            return job is T;
        }

        public virtual IJob LoadJob(Guid jobGuid)
        {
            // Returns null when nothing is stored under this plugin and job GUID, and
            // InitializeJob then is not called.
            var job = configurationProvider.GetProjectData<T>(PluginGuid, jobGuid);
            if (job != null)
            {
                return InitializeJob(job);
            }
            return null;
        }

        public virtual void SaveJob(IJob job)
        {
            configurationProvider.StoreProjectData(PluginGuid, job.Guid, job);
        }

        public virtual void DisposeJob(IJob job)
        {
            var disposableJob = job as IDisposable;
            if (disposableJob != null)
            {
                disposableJob.Dispose();
            }
        }

        /// <summary>
        /// Disposes first and then deletes the stored data, so a removed job is gone from memory
        /// use and from the project.
        /// </summary>
        public virtual void RemoveJob(IJob job)
        {
            var disposableJob = job as IDisposable;
            if (disposableJob != null)
            {
                disposableJob.Dispose();
            }
            configurationProvider.DeleteProjectData(PluginGuid, job.Guid);
        }

        public abstract T InitializeJob(T job);
    }
}
