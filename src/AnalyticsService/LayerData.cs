/*
 * Serializable per-layer analytics data exposed through ILayerData: a dataset identifier, its
 * channels and an acquisition flag.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace Maps.Plugins.Services.AnalyticsService
{
    [DataContract(IsReference = true)]
    [Serializable]
    public class LayerData : ILayerData
    {
        [DataMember]
        public Guid FdiDatasetId { get; set; }
        /// <summary>
        /// Without DataMember, the data contract serializer leaves Channels out.
        /// </summary>
        public List<IChannel> Channels { get; set; }
        [DataMember]
        public bool IsAcquisitionEnabled { get; set; }
    }
}
