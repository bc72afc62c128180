/*
 * Static logging helper that tags info, warning and error messages with the PluginServices
 * originator, resolving the logging service from MapsServices on every call.
 */
using System;
using Maps.Common.Services;
using Maps.Common.Services.Logging;


namespace Maps.Plugins.Services.Properties
{
    internal static class Log
    {
        private static ILoggingService loggingService
        {
            get
            {
                return MapsServices.GetService<ILoggingService>();
            }
        }

        public static void Info(string logMessage)
        {
            loggingService.LogInfo(logMessage, Originator.PluginServices);
        }

        public static void Warning(string logMessage)
        {
            loggingService.LogWarning(logMessage, Originator.PluginServices);
        }

        /// <summary>
        /// The exception is optional and is passed on as null when omitted.
        /// </summary>
        public static void Error(string logMessage, Exception exception = null)
        {
            loggingService.LogError(logMessage, Originator.PluginServices, exception);
        }
    }
}
