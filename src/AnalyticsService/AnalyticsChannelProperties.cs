/*
 * Pairs an Element with an optional channel-group GUID, which is null when the caller omits it.
 * Both values are fixed at construction and exposed read-only. The class is marked [Serializable]
 * and gives both properties DataMember names.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using System;
using System.Runtime.Serialization;

namespace Maps.Plugins.Services.AnalyticsService
{
    [Serializable]
    public class AnalyticsChannelProperties : IAnalyticsChannelProperties
    {
        public AnalyticsChannelProperties(Element element, Guid? channelGroupGuid = null)
        {
            Element = element;
            ChannelGroupGuid = channelGroupGuid;
        }

        [DataMember(Name = "Element")]
        public Element Element { get; private set; }

        [DataMember(Name = "ChannelGroupGuid")]
        public Guid? ChannelGroupGuid { get; private set; }
    }
}
