/*
 * Keeps the channel groups, the per-channel properties keyed by channel Guid and the selected
 * group of an analytics layer. These are exposed read-only, and all changes go through methods
 * that raise PropertyChanged. The public ReadOnlyDictionary and ReadOnlyCollection wrap the
 * private collections as live views. They are not stored, so they are rebuilt whenever the private
 * fields are set: in both constructors and after deserialization. Clone builds an instance with
 * its own collections and fresh channel property objects.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ComponentModel;

using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;

namespace Maps.Plugins.Services.AnalyticsService
{
    /// <summary>
    /// Visible layer properties for an analytics layer
    /// </summary>
    [Serializable]
    [DataContract(Name = "AnalyticsVisibleLayerProperties", IsReference = true)]
    [KnownType(typeof(AnalyticsChannelGroup))]
    [KnownType(typeof(AnalyticsChannelProperties))]
    public class AnalyticsVisibleLayerProperties : IAnalyticsVisibleLayerProperties, INotifyPropertyChanged, ICloneable
    {
        public AnalyticsVisibleLayerProperties()
        {
            this.channelProperties = new Dictionary<Guid, IAnalyticsChannelProperties>();
            this.channelGroups = new List<IAnalyticsChannelGroup>();
            this.InitializeReadonlyCollections();
        }
        /// <summary>
        /// Copies the given list, so later changes to the caller's list do not show here; the group
        /// objects themselves are shared.
        /// </summary>
        public AnalyticsVisibleLayerProperties(List<IAnalyticsChannelGroup> channelGroupList)
        {
            this.channelProperties = new Dictionary<Guid, IAnalyticsChannelProperties>();
            this.channelGroups = new List<IAnalyticsChannelGroup>(channelGroupList);
            this.InitializeReadonlyCollections();
        }

        #region Serializable Members

        [DataMember(Name = "ChannelGroupList")]
        private List<IAnalyticsChannelGroup> channelGroups;
        [DataMember(Name = "SelectedChannelGroupGuid")]
        private Guid? selectedChannelGroupGuid;
        [DataMember(Name = "ChannelProperties")]
        private Dictionary<Guid, IAnalyticsChannelProperties> channelProperties;

        /// <summary>
        /// Deserialization sets the private fields without running a constructor, and the wrappers
        /// are ignored data members, so without this call both public collections would stay null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            this.InitializeReadonlyCollections();
        }

        private void InitializeReadonlyCollections()
        {
            this.ChannelProperties = new ReadOnlyDictionary<Guid, IAnalyticsChannelProperties>(this.channelProperties);
            this.ChannelGroups = new ReadOnlyCollection<IAnalyticsChannelGroup>(this.channelGroups);
        }

        /// <summary>
        /// The item shows up through ChannelGroups at once because the wrapper is a view; no
        /// duplicate check is made.
        /// </summary>
        public void AddChannelGroup(IAnalyticsChannelGroup group)
        {
            this.channelGroups.Add(group);
            this.OnPropertyChanged(nameof(ChannelGroups));
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the Guid already has properties, so remove
        /// the entry first to replace it.
        /// </summary>
        public void AddChannelProperties(Guid channelGuid, IAnalyticsChannelProperties props)
        {
            this.channelProperties.Add(channelGuid, props);
            this.OnPropertyChanged(nameof(ChannelProperties));
        }

        /// <summary>
        /// An unknown Guid is ignored and raises no event.
        /// </summary>
        public void RemoveChannelProperties(Guid channelGuid)
        {
            if (this.channelProperties.ContainsKey(channelGuid))
            {
                this.channelProperties.Remove(channelGuid);
                this.OnPropertyChanged(nameof(ChannelProperties));
            }
        }

        public Guid? SelectedChannelGroupGuid
        {
            get => this.selectedChannelGroupGuid;
            set
            {
                if (this.selectedChannelGroupGuid != value)
                {
                    this.selectedChannelGroupGuid = value;
                    this.OnPropertyChanged(nameof(this.SelectedChannelGroupGuid));
                }
            }
        }


        [IgnoreDataMember]
        public ReadOnlyDictionary<Guid, IAnalyticsChannelProperties> ChannelProperties { get; private set; } = null!;

        [IgnoreDataMember]
        public ReadOnlyCollection<IAnalyticsChannelGroup> ChannelGroups { get; private set; } = null!;

        #endregion

        [field: NonSerialized]
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The channel group list is copied, but its group objects are shared with this instance.
        /// Every channel entry gets a new AnalyticsChannelProperties built from the same Element
        /// and ChannelGroupGuid. The selected group is set in the initializer before anyone can
        /// subscribe, so the events raised while building the clone go unobserved.
        /// </summary>
        public object Clone()
        {
            var cloned = new AnalyticsVisibleLayerProperties(this.channelGroups)
            {
                SelectedChannelGroupGuid = this.SelectedChannelGroupGuid,
            };

            foreach (var channelPropertyEntry in this.ChannelProperties)
            {
                cloned.AddChannelProperties(channelPropertyEntry.Key, new AnalyticsChannelProperties(channelPropertyEntry.Value.Element, channelPropertyEntry.Value.ChannelGroupGuid));
            }

            return cloned;
        }
    }
}
