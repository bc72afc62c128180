/*
 * Creates PerformanceLog timers and, when each one is disposed, records its elapsed time in a
 * rolling text log and, if that file could be opened, a CSV log. It then raises LogEnded with the
 * tag and elapsed time. The CSV writer is optional: if its file is already in use at construction
 * it stays null and CSV records are skipped.
 */
using System;
using System.Diagnostics;
using System.IO;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.ExtensionMethods;
using Maps.Common.Services.LoggingService;
using Maps.Plugins.Interfaces.DataStructures.Logging;
using Maps.Plugins.Services;



namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        private readonly RollingFileWriter performanceLog;
        private CsvLogWriter csvLog;

        public PerformanceLoggingService()
        {
            performanceLog = new RollingFileWriter(@"C:\Program Files\RENDARIO\Log\Maps\Performance.log");
            try
            {
                csvLog = new CsvLogWriter(@"C:\Program Files\RENDARIO\Log\Maps\Performance.csv");
            }
            catch(IOException)
            {
                // This happens when we run under a debugger together with Maps
                // It would be better if we supported multiple processes using
                // the file, but it is quite hard to do correctly.
                Maps.Plugins.Services.Log.Info("Not opening csv performance log as it is already open");
            }
        }

        public IPerformanceLog Log(string tag, Originator originator, params string[] param)
        {
            // The returned timer is already running; disposing it calls LogEnd on this service.
            return new PerformanceLog(tag, originator, this, param);
        }


        internal void LogEnd(string tag, Originator originator, Stopwatch stopWatch, params string[] parameters)
        {
            try
            {
                // E.g. tag "Load" taking 1.5 s with parameters a and b gives "Load:
                // 00:00:01.5000000 , parameters: a, b"; with no parameters that part is empty.
                var message = $"{tag}: {stopWatch.Elapsed} {(parameters != null && parameters.Length > 0 ? String.Format(", parameters: {0}", String.Join(", ", parameters)) : "")}";
                // The text log, CSV record and event run in this order, so an exception in an
                // earlier step skips the later ones and is caught below.
                performanceLog.Write(message, originator.ToString());
                csvLog?.Write(new Record { Time = stopWatch.Elapsed, Originator = originator.ToString(), Tag = tag, Parameters = parameters }, originator.ToString());
                LogEnded?.Invoke(this, new EventArgs<PerformanceLogEntry>(new PerformanceLogEntry { Tag = tag, ElapsedTime = stopWatch.Elapsed }));
            }
            catch (Exception e)
            {
                // Errors from the writers or from event handlers are logged here rather than
                // thrown back into the timer's Dispose.
                Maps.Plugins.Services.Log.Error($"Error trying to log performance data. tag: {tag}, originator: {originator.ToString()}, parameters: {(parameters != null && parameters.Length > 0 ? $"{String.Join(", ", parameters)}" : "")}", e);
            }
        }

        public event EventHandler<EventArgs<PerformanceLogEntry>> LogEnded;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            // Releases both writers; a CSV writer that was never opened is skipped.
            performanceLog?.Dispose();
            csvLog?.Dispose();
        }
    }
}
