using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services;

namespace Maps.Plugins.Services.Properties
{
    /// <summary>
    /// Used to log performance for the current assembly
    /// </summary>
    internal static class Performance
    {
        /// <summary>
        /// Looked up on each call; Log assumes the logging service is registered.
        /// </summary>
        private static IPerformanceLoggingService? PerformanceLoggingService => MapsServices.GetService<IPerformanceLoggingService>();

        //
        // SUMMARY: Creates a performance log for the current assembly
        //   tag: general tag describing the overall process
        //   param: params specific
        //
        public static IPerformanceLog Log(string tag, params string?[] param)
        {
            return PerformanceLoggingService!.Log(tag, Common.Services.Logging.Originator.ServicesInfrastructure, param);
        }
    }
}
