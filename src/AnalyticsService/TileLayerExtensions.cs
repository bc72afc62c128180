/*
 * Gives layers short calls into the analytics service, which is looked up from MapsServices on
 * every access rather than held.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService;

namespace Maps.Plugins.Services.AnalyticsService
{
    /// <summary>
    /// Extension methods to access the analytics data of layers
    /// </summary>
    public static class TileLayerExtensions
    {
        private static IAnalyticsService? analyticsService => Maps.Common.Services.MapsServices.GetService<IAnalyticsService>();
        private static Maps.Plugins.Interfaces.Services.IConfigurationProvider? configurationProvider => Maps.Common.Services.MapsServices.GetService<Maps.Plugins.Interfaces.Services.IConfigurationProvider>();

        /// <summary>
        /// The parameter shadows the static configurationProvider, so this overload uses the
        /// caller's provider. The ! operators add no run-time check, so a null service lookup fails
        /// with NullReferenceException.
        /// </summary>
        public static Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.IAnalyticsDataset GetAnalyticsDataset(this Maps.Plugins.Interfaces.ILayer layer, Maps.Plugins.Interfaces.Services.IConfigurationProvider configurationProvider)
        {
            return analyticsService!.Current.GetDataset(layer!, configurationProvider!)!;
        }

        public static Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.IAnalyticsDataset GetAnalyticsDataset(this Maps.Plugins.Interfaces.ILayer layer)
        {
            return analyticsService!.Current.GetDataset(layer!, configurationProvider!)!;
        }

        /// <summary>
        /// The layer is not consulted; the answer depends only on whether the service exists and
        /// reports IsAvailable.
        /// </summary>
        public static bool IsAnalyticsAvailable(this Maps.Plugins.Interfaces.ILayer layer)
        {
            return analyticsService != null && analyticsService.IsAvailable;
        }
    }
}
