using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Maps.Plugins.Services.LoggingService
{
    /// <summary>
    /// Logs on behalf of an object: the message is prefixed with the sender's type name and handed to
    /// the logging service under the PluginServices originator.
    /// </summary>
    public static class Log
    {
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();

        public static void Trace(object sender, string logMessage)
        {
            loggingService.LogTrace(Format(sender, logMessage), Originator.PluginServices);
        }

        public static void Info(object sender, string logMessage)
        {
            loggingService.LogInfo(Format(sender, logMessage), Originator.PluginServices);
        }

        private static string Format(object sender, string logMessage)
        {
            return sender == null ? logMessage : string.Format("[{0}] {1}", sender.GetType().Name, logMessage);
        }
    }
}
