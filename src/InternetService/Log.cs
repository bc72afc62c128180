namespace Maps.Plugins.Services.InternetService
{
    using System;

    using Maps.Common.Services;
    using Maps.Common.Services.Logging;

    /// <summary>
    /// A class that sends logs to LoggingService.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Gets the name of the service.
        /// </summary>
        private static string ServiceName => "InternetService";

        /// <summary>
        /// Gets an instance to the logging service.
        /// </summary>
        private static ILoggingService loggingService
        {
            // The service is looked up on every call, so logging before it is registered fails at
            // that call, not at load.
            get
            {
                return MapsServices.GetService<ILoggingService>();
            }
        }

        /// <summary>
        /// The info.
        /// </summary>
        /// <param name="logMessage">
        /// The log message.
        /// </param>
        public static void Info(string logMessage)
        {
            loggingService.LogInfo($"[{ServiceName}] {logMessage}", Originator.PerseusLayoutPlugin);
        }

        /// <summary>
        /// The warning.
        /// </summary>
        /// <param name="logMessage">
        /// The log message.
        /// </param>
        /// <param name="exception">
        /// The exception.
        /// </param>
        public static void Warning(string logMessage, Exception exception = null)
        {
            loggingService.LogWarning($"[{ServiceName}] {logMessage}", Originator.PerseusLayoutPlugin, exception);
        }

        /// <summary>
        /// The error.
        /// </summary>
        /// <param name="logMessage">
        /// The log message.
        /// </param>
        /// <param name="exception">
        /// The exception.
        /// </param>
        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError($"[{ServiceName}] {logMessage}", Originator.PerseusLayoutPlugin, exception);
        }

        /// <summary>
        /// Trace is used by the connectivity check for its step-by-step messages.
        /// </summary>
        internal static void Trace(string logMessage)
        {
            loggingService.LogTrace($"[{ServiceName}] {logMessage}", Originator.PerseusLayoutPlugin);
        }
    }
}
