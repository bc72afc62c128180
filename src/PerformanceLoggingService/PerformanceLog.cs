/*
 * Times one operation from construction to disposal and passes the elapsed time, tag, originator
 * text and parameters to the owning PerformanceLoggingService through LogExplicitTime. The
 * stopwatch starts in the constructor, so the measured span covers whatever runs inside a using
 * block around the returned log. LogOnlyWarning and LogAsWarningWhenLongerThan can be set after
 * construction and are read only at disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services.Logging;

namespace Maps.Plugins.Services.PerformanceLoggingService
{
    public class PerformanceLog : IPerformanceLog
    {
        private readonly Originator originator;
        private string tag;
        private PerformanceLoggingService performanceLoggingService;
        private bool disposed;
        private Stopwatch stopwatch = new Stopwatch();

        public List<string> Parameter { get; set; } = new List<string>();

        /// <summary>
        /// Defaults to TimeSpan.MaxValue, which no elapsed time can exceed, so entries are not
        /// flagged as warnings unless a caller sets a smaller limit.
        /// </summary>
        public TimeSpan LogAsWarningWhenLongerThan { get; set; } = TimeSpan.MaxValue;

        public PerformanceLog(string tag, Originator originator, PerformanceLoggingService svc, params string[] param)
        {
            this.originator = originator;
            this.tag = tag;
            performanceLoggingService = svc;
            stopwatch.Start();
            if (param != null)
            {
                Parameter.AddRange(param);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    stopwatch.Stop();

                    // Logging is skipped only when LogOnlyWarning is set and the elapsed time is
                    // at or under the threshold; with a 2 s threshold, a 1.5 s run is dropped and
                    // a 3 s run is logged as a warning.
                    if (!LogOnlyWarning || !(stopwatch.Elapsed <= LogAsWarningWhenLongerThan))
                    {
                        performanceLoggingService.LogExplicitTime(tag, originator.ToString(), stopwatch.Elapsed,
                            stopwatch.Elapsed > LogAsWarningWhenLongerThan, Parameter.ToArray());
                    }
                    
                }

                disposed = true;
            }
        }

        public bool LogOnlyWarning { get; set; } = false;
    }
}
