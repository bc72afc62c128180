// Stand-in for the Maps common library's business analytics contracts.
using System;

namespace Maps.Common.Services
{
    public enum Category { Application, Layers, Acquisition }

    public interface IBusinessAnalyticsService
    {
        void TrackScreenView(string screenName);
        void TrackAction(string name, Category category, string label = null, Int64 value = 0);
        void TrackPerformance(string actionName, TimeSpan time);
        void TrackException(string message);
    }

    public interface IBusinessAnalyticsSettings
    {
        bool IsBusinessAnalyticsDisabled { get; set; }
    }
}
