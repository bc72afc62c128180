// Stand-in for the plug-in SDK's job run-time statistics contract.
using System;
using Newtonsoft.Json.Linq;

namespace Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService
{
    public interface IJobEstimationStatisticsService
    {
        void LogJobRuntime(string jobName, JObject jobParameters, TimeSpan jobRunTime);
    }
}
