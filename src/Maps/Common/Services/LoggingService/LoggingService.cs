/*
 * Writes log messages to up to three files: an application log and a UI log, both opened at
 * construction, and a project log that exists only between SetProjectLog and DisableProjectLog.
 * Each LogInfo, LogWarning and LogError overload turns the originator into a string and picks the
 * files from the LogTarget flags, defaulting to application plus project. Every write goes through
 * TryLogWithFallbackIfNeeded, so a failure on one file is redirected to another file instead of
 * reaching the caller. Warnings and errors append the exception and its inner exceptions to the
 * message.
 */
using Maps.Common.Services.Logging;
using Maps.Common.Services.LoggingService;
using Maps.Plugins.Interfaces.DataStructures.Logging;
using System;
using System.IO;

namespace Maps.Common.Services.LoggingService
{
    public class LoggingService : ILoggingService, IAdapterLoggingService
    {
        private RollingFileWriter applicationLog;
        /// <summary>
        /// Null until SetProjectLog runs; writes aimed at it are then skipped without error.
        /// </summary>
        private InflatableFileWriter projectLog;
        private RollingFileWriter uiLog;

        public LoggingService()
        {
            applicationLog = new RollingFileWriter(Path.Combine(LogLocation, "Maps3.Infra.log"));
            uiLog = new RollingFileWriter(Path.Combine(LogLocation, "Maps3.UI.log"));
        }

        /// <summary>
        /// Fixed folder for the application and UI log files.
        /// </summary>
        public string LogLocation => @"C:\Program Files\RENDARIO\Log\Maps";

        public void LogInfo(string message, Originator originator = Originator.None)
        {
            // The overloads taking the Originator enum convert it to its string name and default
            // to the application and project targets.
            LogInfo(message, originator.ToString(), LogTarget.Application | LogTarget.Project);
        }

        public void LogError(string message, Originator originator = Originator.None, Exception exception = null)
        {
            LogError(message, originator.ToString(), exception, LogTarget.Application | LogTarget.Project);
        }

        public void LogWarning(string message, Originator originator, Exception exception = null)
        {
            LogWarning(message, originator.ToString(), exception, LogTarget.Application | LogTarget.Project);
        }

        public void LogInfo(string message, Originator originator, LogTarget logTarget = LogTarget.Application | LogTarget.Project)
        {
            LogInfo(message, originator.ToString(), logTarget);
        }

        public void LogInfo(string message, string originator, LogTarget logTarget = LogTarget.Application | LogTarget.Project)
        {
            // When the Ui flag is set, the project log gets a UI-prefixed originator while the
            // other files keep the plain one.
            var projectLogOriginator = GetProjectLogOriginator(logTarget, originator);

            // A failed application write falls back to the project log, and failed project or UI
            // writes fall back to the application log.
            if (logTarget.HasFlag(LogTarget.Application))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, message, originator);
            }

            if (logTarget.HasFlag(LogTarget.Project))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, message, projectLogOriginator);
            }

            if (logTarget.HasFlag(LogTarget.Ui))
            {
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, message, originator);
            }
        }

        /// <summary>
        /// A null primary writer is skipped with no fallback, because the null-conditional call
        /// does not throw. If the primary throws, the fallback gets a warning naming the failed
        /// file and then the original message at Warning severity. A failure there is swallowed, so
        /// logging does not throw to the caller.
        /// </summary>
        private void TryLogWithFallbackIfNeeded(LogWriter logFile, LogWriter fallbackLogFile, string message, string originator,
            Severity severity = Severity.Info,
            Category category = Category.System)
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
                    // fine, we tried
                }
            }
        }

        public void LogError(string message, Originator originator, Exception exception = null,
            LogTarget logTarget = LogTarget.Application | LogTarget.Project)
        {
            LogError(message, originator.ToString(), exception, logTarget);
        }

        public void LogError(string message, string originator, Exception exception = null,
            LogTarget logTarget = LogTarget.Application | LogTarget.Project)
        {
            var projectLogOriginator = GetProjectLogOriginator(logTarget, originator);

            var errorMessage = FormatMessage(message, exception);

            if (logTarget.HasFlag(LogTarget.Application))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, errorMessage, originator, Severity.Error);
            }

            if (logTarget.HasFlag(LogTarget.Project))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, errorMessage, projectLogOriginator, Severity.Error);
            }

            if (logTarget.HasFlag(LogTarget.Ui))
            {
                // The UI log gets the plain message without exception text, while the application
                // and project logs get the formatted one.
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, message, originator, Severity.Error);
            }
        }

        public void LogWarning(string message, string originator, Exception exception = null,
            LogTarget logTarget = LogTarget.Application | LogTarget.Project)
        {
            var projectLogOriginator = GetProjectLogOriginator(logTarget, originator);

            var warningMessage = FormatMessage(message, exception);
            if (logTarget.HasFlag(LogTarget.Application))
            {
                TryLogWithFallbackIfNeeded(applicationLog, projectLog, warningMessage, originator, Severity.Warning);
            }
            if (logTarget.HasFlag(LogTarget.Project))
            {
                TryLogWithFallbackIfNeeded(projectLog, applicationLog, warningMessage, projectLogOriginator, Severity.Warning);
            }
            if (logTarget.HasFlag(LogTarget.Ui))
            {
                TryLogWithFallbackIfNeeded(uiLog, applicationLog, warningMessage, originator, Severity.Warning);
            }
        }

        private string FormatMessage(string message, Exception exception)
        {
            // With a null exception the text ends after the colon and two line breaks, e.g. "Save
            // failed: " followed by nothing.
            var result = $"{message}: {Environment.NewLine}{Environment.NewLine} {exception}";
            // Walks the chain one level per pass, so two levels of nesting add two InnerException
            // sections.
            while (exception?.InnerException != null)
            {
                result += $"{Environment.NewLine}{Environment.NewLine}InnerException: {exception.InnerException}";
                exception = exception.InnerException;
            }

            return result;
        }


        private string GetProjectLogOriginator(LogTarget logTarget, string originator)
        {
            // E.g. originator "Stage" with the Ui flag becomes "UI.Stage".
            return logTarget.HasFlag(LogTarget.Ui) ? $"UI.{originator}" : originator;
        }

        public void SetProjectLog(string projectPath)
        {
            var fileName = Path.Combine(projectPath, "NewProjectLog.log");
            // Logged before the switch, so any previous project log records the opening and the
            // new log records the "Opened" line.
            LogInfo($"Opening project log {fileName}", Originator.ProjectService);

            // The old writer is disposed before the new one is created, which releases the file
            // first when both use the same path.
            projectLog?.Dispose();
            projectLog = new InflatableFileWriter(fileName);

            LogInfo($"Opened project log {fileName}", Originator.ProjectService);
        }

        public void DisableProjectLog()
        {
            // Logged before disposal so the closing note lands in the project log being closed.
            LogInfo($"Closing project log", Originator.ProjectService);

            projectLog?.Dispose();
            projectLog = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
            // Releases all three writers; a null project log is skipped.
            applicationLog?.Dispose();
            projectLog?.Dispose();
            uiLog?.Dispose();
        }
    }
}
