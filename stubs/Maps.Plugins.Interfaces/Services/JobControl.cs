// Stand-in for the plug-in SDK's and the host's job-control contracts.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.JobControl
{
    public class PostAcquisitionEventArgs : EventArgs
    {
        public PostAcquisitionEventArgs(string postAcquisitionProcessName, Guid pluginGuid)
        {
            PostAcquisitionProcessName = postAcquisitionProcessName;
            PluginGuid = pluginGuid;
        }

        public string PostAcquisitionProcessName { get; }
        public Guid PluginGuid { get; }
    }

    public class JobTimeEstimationEventArgs : EventArgs
    {
        public JobTimeEstimationEventArgs(Guid jobGuid) { JobGuid = jobGuid; }

        public Guid JobGuid { get; }
    }

    public class JobTimeRemainingEventArgs : EventArgs
    {
        public JobTimeRemainingEventArgs(Guid jobGuid, TimeSpan? remainingTime) { JobGuid = jobGuid; RemainingTime = remainingTime; }

        public Guid JobGuid { get; }
        public TimeSpan? RemainingTime { get; }
    }

    public interface IJobControlPostAcquisitionService
    {
        event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;
        void RegisterPostAcquisition(string postAcquisitionProcessName, Guid pluginGuid, Func<bool?, bool> postProcessingActivationCallback);
        void UnregisterPostAcquisition(string postAcquisitionProcessName, Guid pluginGuid);
        void NotifyPostAcquisitionActivationChanged(PostAcquisitionEventArgs postAcquisitionEventArgs);
    }

    public interface IJobControlTimeEstimationService
    {
        void SetTimeEstimation(Guid jobGuid, TimeSpan estimatedTime);
        void SetTimeRemaining(Guid jobGuid, TimeSpan remainingTime);
        void EnableRemainingTimeEstimationForPlugin(Guid pluginGuid);
        void DisableRemainingTimeEstimationForPlugin(Guid pluginGuid);
        void UnregisterJobTimeEstimation(Guid jobGuid);
    }

    public interface IJobControlTimeEstimationContainerService
    {
        bool IsElapsedTimeEnabled { get; set; }
        event EventHandler<JobTimeEstimationEventArgs> JobTimeEstimationChanged;
        event EventHandler<JobTimeRemainingEventArgs> JobTimeRemainingChanged;
        TimeSpan? GetJobTimeEstimation(Guid jobGuid);
        TimeSpan? GetJobRemainingTime(Guid jobGuid);
        bool? GetIsRemainingTimeEstimationEnabledForPlugin(Guid pluginGuid);
    }
}

namespace Rendario.Applications.Perseus.Interfaces.Services.JobControl
{
    using Maps.Plugins.Interfaces.Services.JobControl;

    public interface IJobControlPostAcquisitionContainerService
    {
        event EventHandler<PostAcquisitionEventArgs> PostAcquisitionActivationChanged;
        Dictionary<string, Func<bool?, bool>> GetPostAcquisitionActions(Guid pluginGuid);
    }
}
