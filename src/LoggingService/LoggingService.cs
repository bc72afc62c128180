/*
 * Routes info, warning, error and trace messages to up to four log writers chosen by LogTarget
 * flags. The constructor opens the application, UI and trace logs. The project log exists only
 * between SetProjectLog and DisableProjectLog. The Originator and short overloads all funnel into
 * the string-originator methods that take a target. Each write goes through
 * TryLogWithFallbackIfNeeded, which on failure writes a notice and the message to a paired
 * fallback writer and swallows any second failure.
 */
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.DataStructures.Logging;
using System;
using System.IO;
using Maps.Plugins.Services.Logging;

namespace Maps.Plugins.Services.LoggingService
{
    public class LoggingService : ILoggingService, IDisposable, IAdapterLoggingService
    {
        private RollingFileWriter applicationLog;
        private InflatableFileWriter projectLog;
        private RollingFileWriter uiLog;
        private RollingFileWriter traceLog;

        public LoggingService()
        {
            applicationLog = new RollingFileWriter(System.IO.Path.Combine(LogLocation, "Maps3.Infra.log"));
            uiLog = new RollingFileWriter(System.IO.Path.Combine(LogLocation, "Maps3.UI.log"));
            traceLog = new RollingFileWriter(System.IO.Path.Combine(LogLocation, "Maps3.Trace.log"));
            // No project log exists yet, so the ProjectLog part of the default target writes
            // nothing.
            LogInfo("Logging service initialized", Originator.Application);
        }

        /// <summary>
        /// A fixed absolute directory. The constructor joins each rolling log's file name to it.
        /// </summary>
        public string LogLocation
        {
            get { return "C:\\ProgramData\\Brimerel Scientific Maps\\Log"; }
        }

        public void LogInfo(string message, Originator originator = Originator.Application)
        {
            LogInfo(message, originator.ToString());
        }

        public void LogError(string message, Originator originator = Originator.Application, Exception exception = null)
        {
            LogError(message, originator.ToString(), exception);
        }

        public void LogWarning(string message, Originator originator, Exception exception = null)
        {
            LogWarning(message, originator.ToString(), exception);
        }


        public void LogInfo(string message, string originator)
        {
            LogInfo(message, originator, LogTarget.ApplicationLog | LogTarget.ProjectLog);
        }

        public void LogError(string message, string originator, Exception exception = null)
        {
            LogError(message, originator, exception, LogTarget.ApplicationLog | LogTarget.ProjectLog);
        }

        public void LogWarning(string message, string originator, Exception exception = null)
        {
            LogWarning(message, originator, exception, LogTarget.ApplicationLog | LogTarget.ProjectLog);
        }

        public void LogInfo(string message, Originator originator, LogTarget logTarget = LogTarget.ApplicationLog | LogTarget.ProjectLog)
        {
            LogInfo(message, originator.ToString(), logTarget);
        }

        public void LogInfo(string message, string originator, LogTarget logTarget = LogTarget.ApplicationLog | LogTarget.ProjectLog)
        {
            // Targets are independent flags, so one call may write the same message to several
            // files. Fallbacks pair application with project, project with application, UI with
            // application and trace with project.
            string projectLogOriginator = GetProjectLogOriginator(logTarget, originator);

            if (logTarget.HasFlag(LogTarget.ApplicationLog))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, message, originator, Severity.Info, Category.Application);
            }
            
            if (logTarget.HasFlag(LogTarget.ProjectLog))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, message, projectLogOriginator, Severity.Info, Category.Application);
            }

            if (logTarget.HasFlag(LogTarget.UIHandlerEventLog))
            {
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, message, originator, Severity.Info, Category.Application);
            }

            if (logTarget.HasFlag(LogTarget.TraceLog))
            {
                TryLogWithFallbackIfNeeded(traceLog, projectLog, message, originator, Severity.Info, Category.Application);
            }
        }

        /// <summary>
        /// A null writer is skipped without error and counts as success, so messages for an
        /// unopened project log are dropped rather than sent to the fallback. On an exception, the
        /// fallback gets a notice naming the failed file. It then gets the message itself with
        /// Warning severity, whatever the original severity was.
        /// </summary>
        private bool TryLogWithFallbackIfNeeded(LogWriter logFile, LogWriter fallbackLogFile, string message, string originator, Severity severity, Category category)
        {
            try
            {
                logFile?.Write(message, originator, severity, category);
            }
            catch
            {
                try
                {
                    fallbackLogFile?.Write($"Cannot save log message to {logFile?.FileName}", "Logging", Severity.Warning, category);
                    fallbackLogFile?.Write(message, originator, Severity.Warning, category);
                }
                catch
                {
                    // log writing is best-effort, but never fail a logging call
                    return false;
                }
            }
            return true;
        }

        public void LogError(string message, Originator originator, Exception exception = null, LogTarget logTarget = LogTarget.ApplicationLog | LogTarget.ProjectLog)
        {
            LogError(message, originator.ToString(), exception, logTarget);
        }

        public void LogError(string message, string originator, Exception exception = null, LogTarget logTarget = LogTarget.ApplicationLog | LogTarget.ProjectLog)
        {
            string projectLogOriginator = GetProjectLogOriginator(logTarget, originator);
            // The application and project logs get the exception text, while the UI and trace logs
            // get only the bare message.
            string fullMessage = FormatMessage(message, exception);

            if (logTarget.HasFlag(LogTarget.ApplicationLog))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, fullMessage, originator, Severity.Error, Category.Application);
            }
            if (logTarget.HasFlag(LogTarget.ProjectLog))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, fullMessage, projectLogOriginator, Severity.Error, Category.Application);
            }
            if (logTarget.HasFlag(LogTarget.UIHandlerEventLog))
            {
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, message, originator, Severity.Error, Category.Application);
            }            
            if (logTarget.HasFlag(LogTarget.TraceLog))
            {
                TryLogWithFallbackIfNeeded(traceLog, projectLog, message, originator, Severity.Error, Category.Application);
            }
        }

        public void LogWarning(string message, string originator, Exception exception = null, LogTarget logTarget = LogTarget.ApplicationLog | LogTarget.ProjectLog)
        {
            string projectLogOriginator = GetProjectLogOriginator(logTarget, originator);
            // Unlike LogError, the UI log here also gets the exception text.
            string fullMessage = FormatMessage(message, exception);

            if (logTarget.HasFlag(LogTarget.ApplicationLog))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, fullMessage, originator, Severity.Warning, Category.Application);
            }
            if (logTarget.HasFlag(LogTarget.ProjectLog))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, fullMessage, projectLogOriginator, Severity.Warning, Category.Application);
            }
            if (logTarget.HasFlag(LogTarget.UIHandlerEventLog))
            {
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, fullMessage, originator, Severity.Warning, Category.Application);
            }
        }
        
        /// <summary>
        /// Builds the message, a colon, two newlines and the exception, then appends each inner
        /// exception in turn. For a chain A→B→C it adds A, "InnerException: B" and "InnerException:
        /// C". With a null exception the result is the message followed by the colon and blank
        /// lines. LogTrace avoids this by formatting only when it is given an exception.
        /// </summary>
        private string FormatMessage(string message, Exception exception)
        {
            string messageString = $"{message}: {Environment.NewLine}{Environment.NewLine} {exception}";
            while (exception?.InnerException != null)
            {
                messageString += $"{Environment.NewLine}{Environment.NewLine}InnerException: {exception.InnerException}";
                exception = exception.InnerException;
            }

            return messageString;
        }

        /// <summary>
        /// Example: originator "Map" with ApplicationLog | ProjectLog | UIHandlerEventLog writes
        /// "Map" to the application and UI logs and "UI.Map" to the project log.
        /// </summary>
        private string GetProjectLogOriginator(LogTarget logTarget, string originator)
        {
            return logTarget.HasFlag(LogTarget.UIHandlerEventLog) ? "UI." + originator : originator;
        }

        /// <summary>
        /// The opening trace is logged while the old project log still exists, and that log is the
        /// trace log's fallback. The old writer is disposed before the new one is constructed, so
        /// two writers never hold the same file when the path repeats.
        /// </summary>
        public void SetProjectLog(string projectPath)
        {
            // The file name under the project directory is fixed. InflatableFileWriter reopens an
            // existing file, possibly enlarging it.
            var fileName = Path.Combine(projectPath, "NewProjectLog.log");
            LogTrace("Opening project log " + fileName, Originator.Logging);
            projectLog?.Dispose();
            projectLog = new InflatableFileWriter(fileName);
            LogTrace("Opened project log " + fileName, Originator.Logging);
        }

        public void DisableProjectLog()
        {
            // Logged before closing, so the message can still reach the project log if the trace
            // log fails.
            LogTrace("Closing project log", Originator.Logging);
            projectLog?.Dispose();
            projectLog = null;
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null-conditional calls cover the project log, which is null when none is open.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                applicationLog?.Dispose();
                projectLog?.Dispose();
                uiLog?.Dispose();
                traceLog?.Dispose();
            }
        }
        #endregion IDispable Support

        #region IAdapterLoggingService

        /// <summary>
        /// Writes only to the trace log, falling back to the project log on failure. The exception
        /// text is added only when an exception is given.
        /// </summary>
        public void LogTrace(string logMessage, Originator core = Originator.Application, Exception exception = null)
        {
            LogInfo(exception == null ? logMessage : FormatMessage(logMessage, exception), core, LogTarget.TraceLog);
        }

        #endregion IAdapterLoggingService
    }
}
