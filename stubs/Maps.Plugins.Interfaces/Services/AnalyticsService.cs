// Stand-in for the plug-in SDK's analytics service contract (Maps.Plugins.Interfaces.Services.AnalyticsService).
namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsService
    {
    }
}
