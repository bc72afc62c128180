namespace Maps.Plugins.Services
{
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    using Maps.Common.Services;
    using Maps.Common.Services.Logging;

    public static class Log
    {
        /// <summary>
        /// This expression is used to determine the service name from the source file path
        /// that the compiler provides to our logging wrapper.
        /// </summary>
        private static string regexServiceNamePattern = "^.*\\\\(.+?Service).*$";
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        /// <summary> Logs an informational message. </summary>
        /// <param name="logMessage"> Log message</param>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static void Info(string logMessage, [CallerFilePath] string sourceFilePath = "")
        {
            logMessage = addServicename(logMessage, sourceFilePath);
            loggingService.LogInfo(logMessage, Originator.Plugin);
        }

        /// <summary> Logs a trace message </summary>
        /// <param name="logMessage"> Log message</param>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static void Trace(string logMessage, [CallerFilePath] string sourceFilePath = "")
        {
            logMessage = addServicename(logMessage, sourceFilePath);
            loggingService.LogTrace(logMessage, Originator.Plugin);
        }

        /// <summary> Logs a trace message and exception if one occurred. </summary>
        /// <param name="logMessage"> Log message</param>
        /// <param name="ex"> Exception to log </param>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static void Trace(string logMessage, System.Exception ex, [CallerFilePath] string sourceFilePath = "")
        {
            logMessage = addServicename(logMessage, sourceFilePath);
            loggingService.LogTrace(logMessage, Originator.Plugin, ex);
        }

        /// <summary> Logs a warning message. </summary>
        /// <param name="logMessage"> Log message</param>
        /// <param name="exception"> Exception to log. Default value is null. </param>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static void Warning(string logMessage, System.Exception exception = null, [CallerFilePath] string sourceFilePath = "")
        {
            logMessage = addServicename(logMessage, sourceFilePath);
            loggingService.LogWarning(logMessage, Originator.Plugin, exception);
        }

        /// <summary> Logs an error message. </summary>
        /// <param name="logMessage"> Log message</param>
        /// <param name="exception"> Exception to log. Default value is null. </param>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static void Error(string logMessage, System.Exception exception = null, [CallerFilePath] string sourceFilePath = "")
        {
            logMessage = addServicename(logMessage, sourceFilePath);
            loggingService.LogError(logMessage, Originator.Plugin, exception);
        }

        /// <summary> Gives the caller's location, to pass on as the sourceFilePath of the other methods. </summary>
        /// <param name="sourceFilePath">name of the file where this method call was instantiated</param>
        public static string CurrentLocation([CallerFilePath] string sourceFilePath = "")
        {
            return sourceFilePath;
        }

        private static string addServicename(string logMessage, string sourceFilePath)
        {
            // Messages from files outside a matching folder are logged unchanged, without a
            // prefix.
            if(Regex.IsMatch(sourceFilePath, regexServiceNamePattern)){
                logMessage = string.Format("[{0}] {1}",
                    Regex.Match(sourceFilePath, regexServiceNamePattern).Groups[1],
                    logMessage);
            }

            return logMessage;
        }
    }
}
