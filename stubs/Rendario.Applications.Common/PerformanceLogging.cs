// Stand-in for the host framework's performance logging contracts.
using System;
using Maps.Common.Services.Logging;

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public class PerformanceLogEntry
    {
        public string Tag { get; set; }
        public TimeSpan ElapsedTime { get; set; }
    }

    public interface IPerformanceLog : IDisposable
    {
        TimeSpan LogAsWarningWhenLongerThan { get; set; }
        bool LogOnlyWarning { get; set; }
    }

    public interface IPerformanceLoggingService : IDisposable
    {
        event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<PerformanceLogEntry>> PerformanceEntryLogged;
        IPerformanceLog Log(string tag, Originator originator, params string[] param);
        void LogExplicitTime(string tag, string originator, TimeSpan elapsedTimeSpan, bool isWarning, params string[] parameters);
    }
}
