/*
 * Times one operation from construction until disposal and reports it to the
 * PerformanceLoggingService that created it, for use in a using block. The stopwatch starts in the
 * constructor and stops in Dispose, which then passes the tag, originator, stopwatch and
 * parameters to LogEnd. A disposed flag turns later Dispose calls into no-ops, so each instance
 * reports once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Maps.Common.Services.LoggingService;

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public class PerformanceLog : IPerformanceLog
    {
        private readonly Originator originator;
        /// <summary>
        /// Callers may add parameters while the timer runs; they are copied to an array at
        /// disposal.
        /// </summary>
        public List<String> Parameter { get; set; } = new List<String>();
        private Stopwatch stopwatch = new Stopwatch();
        private String tag;
        private PerformanceLoggingService performanceLoggingService;
        private bool disposed;

        public PerformanceLog(string tag, Originator originator, PerformanceLoggingService svc, params String[] param)
        {
            this.originator = originator;
            this.tag = tag;
            performanceLoggingService = svc;
            stopwatch.Start();
            // A null params array leaves the parameter list empty.
            if (param != null)
                Parameter.AddRange(param);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                stopwatch.Stop();
                performanceLoggingService.LogEnd(tag, originator, stopwatch, Parameter.ToArray());
            }
            disposed = true;
        }
    }
}
