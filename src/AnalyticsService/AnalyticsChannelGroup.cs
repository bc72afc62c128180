/*
 * Holds a channel group's display name and GUID, set once by the constructor and kept read-only
 * from outside by the private setters. The class is marked [Serializable] and names both
 * properties for DataContract serialization.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using System;
using System.Runtime.Serialization;

namespace Maps.Plugins.Services.AnalyticsService
{
    [Serializable]
    public class AnalyticsChannelGroup : IAnalyticsChannelGroup
    {
        public AnalyticsChannelGroup(string displayName, Guid channelGroupGuid)
        {
            DisplayName = displayName;
            Guid = channelGroupGuid;
        }

        [DataMember(Name = "DisplayName")]
        public string DisplayName { get; private set; }

        [DataMember(Name = "Guid")]
        public Guid Guid { get; private set; }
    }
}
