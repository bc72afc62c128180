/*
 * Writes performance timings to a rolling text log and, when it could be opened, a CSV log, both
 * in the logging service's log location, and raises PerformanceEntryLogged for each entry. Log
 * returns a PerformanceLog timer bound to this service, which calls LogExplicitTime back when it
 * is disposed. Callers that measure a span themselves can call LogExplicitTime directly. Disposal
 * closes both writers.
 */
using System;
using System.IO;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Services.Logging;
using Maps.Plugins.Services.Logging;
using Maps.Plugins.Data.Logging;
using Maps.Plugins.Interfaces.DataStructures.Logging;

namespace Maps.Plugins.Services.PerformanceLoggingService
{
    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        private readonly RollingFileWriter performanceLog;
        private CsvLogWriter csvLog;

        public event EventHandler<EventArgs<PerformanceLogEntry>> PerformanceEntryLogged;

        private static ILoggingService loggingService => Maps.Common.Services.MapsServices.GetService<ILoggingService>();

        public PerformanceLoggingService()
        {
            string logLocation = loggingService.LogLocation;
            performanceLog = new RollingFileWriter(Path.Combine(logLocation, "Performance.log"));
            // When opening the CSV file throws an IOException, csvLog stays null and only the text
            // log and the event are produced; the null-conditional calls on csvLog rely on this.
            try
            {
                csvLog = new CsvLogWriter(Path.Combine(logLocation, "Performance.csv"));
            }
            catch (IOException)
            {
                Maps.Plugins.Services.Log.Info("Not opening csv performance log as it is already open");
            }
            Maps.Plugins.Services.Log.Trace("PerformanceLoggingService initialized");
        }

        public IPerformanceLog Log(string tag, Originator originator, params string[] param)
        {
            return new PerformanceLog(tag, originator, this, param);
        }

        public void LogExplicitTime(string tag, string originator, TimeSpan elapsedTimeSpan, bool isWarning, params string[] parameters)
        {            
            try
            {
                // Parameters {"a","b"} give ", parameters: a, b". Null or empty parameters give an
                // empty string, which leaves the line as "tag: elapsed " with a trailing space.
                string paramString = (parameters != null && parameters.Length > 0) ? (", parameters: " + string.Join(", ", parameters)) : "";
                string fileWriterLine = $"{tag}: {elapsedTimeSpan} {paramString}";
                performanceLog.Write(fileWriterLine, originator, isWarning ? Severity.Warning : Severity.Info, Category.Performance);
                Record csvRecord = new Record()
                {
                    Time = elapsedTimeSpan,
                    Originator = originator,
                    Tag = tag,
                    Parameters = parameters
                };
                // The CSV record is written at Info severity even when the text line above was
                // written as a warning.
                csvLog?.Write(csvRecord, originator, Severity.Info, Category.Performance);
                PerformanceEntryLogged?.Invoke(this, new EventArgs<PerformanceLogEntry>(new PerformanceLogEntry
                {
                    Tag = tag,
                    ElapsedTime = elapsedTimeSpan
                }));
            }
            catch (Exception exception)
            {
                // Any failure while writing or inside an event handler is logged here instead of
                // propagating, so disposing a PerformanceLog does not throw out of its using
                // block.
                Maps.Plugins.Services.Log.Error("Error trying to log performance data. tag: " + tag + ", originator: " + originator +
                                                ", parameters: " + (parameters != null ? string.Join(", ", parameters) : ""), exception);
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
                performanceLog?.Dispose();
                csvLog?.Dispose();
            }
        }
    }
}
