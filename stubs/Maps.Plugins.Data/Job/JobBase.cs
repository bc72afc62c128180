// Stand-in for the plug-in SDK's job base class (Maps.Plugins.Data.Job.JobBase): a job that keeps
// its state and progress, which the engine running it writes.
using System;
using Maps.Common.PerseusBase;

namespace Maps.Plugins.Data.Job
{
    public abstract class JobBase : IJob
    {
        public Guid Guid { get; set; } = Guid.NewGuid();
        public JobState JobState { get; set; }
        public double Progress { get; set; }
    }
}
