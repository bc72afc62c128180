/*
 * Holds the per-layer settings of an analytics layer (dataset id, survey and sample descriptors,
 * BSE options, segmentation name and a set of visible layer properties) and reports changes
 * through PropertyChanged so bound views can follow. The stored contract is fixed by the
 * DataMember Name strings, not by the field names. Validation messages live in an observable
 * collection whose CollectionChanged is routed to MiningTagsAreValidChanged. That subscription is
 * rebuilt when the collection is replaced and after deserialization, because event subscriptions
 * are not stored. Changes inside the nested visible layer properties are forwarded as dotted
 * property names, and CopyFrom pulls a subset of values and a clone of those properties from
 * another instance.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;

namespace Maps.Plugins.Services.AnalyticsService
{
    /// <summary>
    /// Layer data for an analytics layer
    /// </summary>
    [Serializable]
    [DataContract(Name = "LayerData", IsReference = true)]
    [KnownType(typeof(AnalyticsChannelProperties))]
    [KnownType(typeof(AnalyticsChannelGroup))]
    [KnownType(typeof(AnalyticsVisibleLayerProperties))]
    public class AnalyticsLayerData : IAnalyticsLayerData, INotifyPropertyChanged
    {
        /// <summary>
        /// Hooks the initial empty validation collection, so any later Add, Remove or Clear on it
        /// raises MiningTagsAreValidChanged.
        /// </summary>
        public AnalyticsLayerData()
        {
            this.ValidationErrors.CollectionChanged += this.ValidationErrors_CollectionChanged;
        }

        /// <summary>
        /// Fires for every collection change, not only when the count crosses zero; adding a second
        /// error to a list of one still raises the event although MiningTagsAreValid stays false.
        /// </summary>
        private void ValidationErrors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.MiningTagsAreValidChanged != null)
            {
                this.MiningTagsAreValidChanged(this, EventArgs.Empty);
            }
        }

        #region Serializable Members 

        /// <summary>
        /// Each Name string is the key in the stored data, so a field can be renamed freely but
        /// changing a Name stops existing data from mapping onto that field.
        /// </summary>
        [DataMember(Name = "FdiDatasetId")]
        private Guid fdiDatasetId;
        [DataMember(Name = "IsAcquisitionEnabled")]
        private bool isAcquisitionEnabled;
        [DataMember(Name = "MineralogyProjectName")]
        private string mineralogyProjectName;
        [DataMember(Name = "SurveyName")]
        private string surveyName;
        [DataMember(Name = "SampleName")]
        private string sampleName;
        [DataMember(Name = "SizeFraction")]
        private string sizeFraction;
        [DataMember(Name = "SizeFractionWeightPercent")]
        private double? sizeFractionWeightPercent;
        [DataMember(Name = "Replicate")]
        private string replicate;
        [DataMember(Name = "SurveyDescription")]
        private string surveyDescription;
        [DataMember(Name = "SampleDescription")]
        private string sampleDescription;
        [DataMember(Name = "AutoCalculateBseThreshold")]
        private bool autoCalculateBseThreshold;
        [DataMember(Name = "RelativePathToBseChannelPyramid")]
        private string relativePathToBseChannelPyramid;
        [DataMember(Name = "AnalyticsVisibleLayerProperties")]
        private IAnalyticsVisibleLayerProperties analyticsVisibleLayerProperties;
        [DataMember(Name = "SegmentationSettingsName")]
        private string segmentationSettingsName;

        /// <summary>
        /// Runs after the serializer has filled the fields; no handler survives serialization, so
        /// the nested properties' PropertyChanged is hooked again here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (this.analyticsVisibleLayerProperties != null) { this.analyticsVisibleLayerProperties.PropertyChanged += AnalyticsVisibleLayerProperties_PropertyChanged; }
            if (this.ValidationErrors != null)
            {
                // Stored validation errors are discarded, so a freshly loaded layer reports
                // MiningTagsAreValid as true.
                this.ValidationErrors.Clear();
                // Removing before adding leaves exactly one subscription, so each change raises
                // the event once rather than twice.
                this.ValidationErrors.CollectionChanged -= this.ValidationErrors_CollectionChanged;
                this.ValidationErrors.CollectionChanged += this.ValidationErrors_CollectionChanged;
            }
        }

        /// <summary>
        /// Like most setters in this class, this one raises PropertyChanged on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public Guid FdiDatasetId
        {
            get => this.fdiDatasetId;
            set
            {
                this.fdiDatasetId = value;
                this.OnPropertyChanged(nameof(this.FdiDatasetId));
            }
        }

        public bool IsAcquisitionEnabled
        {
            get => this.isAcquisitionEnabled;
            set
            {
                this.isAcquisitionEnabled = value;
                this.OnPropertyChanged(nameof(this.IsAcquisitionEnabled));
            }
        }

        public string MineralogyProjectName
        {
            get => this.mineralogyProjectName;
            set
            {
                this.mineralogyProjectName = value;
                this.OnPropertyChanged(nameof(this.MineralogyProjectName));
            }
        }

        /// <summary>
        /// True when the list is empty; MiningTagsAreValidChanged is raised when the collection
        /// changes or is replaced, not from this getter.
        /// </summary>
        public bool MiningTagsAreValid => this.ValidationErrors.Count == 0;

        [DataMember(Name = "ValidationErrors")]
        private ObservableCollection<string> validationErrors = new ObservableCollection<string>();

        public ObservableCollection<string> ValidationErrors
        {
            get => this.validationErrors;
            // Assigning a new collection moves the CollectionChanged subscription to it, and the
            // swap itself may flip MiningTagsAreValid, so listeners are told.
            set
            {
                if (this.validationErrors != null) { this.validationErrors.CollectionChanged -= this.ValidationErrors_CollectionChanged; }
                this.validationErrors = value;
                if (this.validationErrors != null) { this.validationErrors.CollectionChanged += this.ValidationErrors_CollectionChanged; }
                this.OnPropertyChanged(nameof(this.ValidationErrors));
                this.MiningTagsAreValidChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// NonSerialized on the backing field keeps subscribers out of binary serialization;
        /// listeners must subscribe again on a deserialized instance.
        /// </summary>
        [field: NonSerialized]
        public event EventHandler MiningTagsAreValidChanged;


        #endregion

        public string SurveyName
        {
            get => this.surveyName;
            set
            {
                this.surveyName = value;
                this.OnPropertyChanged(nameof(this.SurveyName));
            }
        }

        public string SampleName
        {
            get => this.sampleName;
            set
            {
                this.sampleName = value;
                this.OnPropertyChanged(nameof(this.SampleName));
            }
        }

        /// <summary>
        /// New instances start at 100; a deserialized instance takes the stored value instead.
        /// </summary>
        [DataMember(Name = "SampleWeight")]
        private double sampleWeight = 100;

        public double SampleWeight
        {
            get => this.sampleWeight;
            set
            {
                this.sampleWeight = value;
                this.OnPropertyChanged(nameof(this.SampleWeight));
            }
        }

        public string SizeFraction
        {
            get => this.sizeFraction;
            set
            {
                this.sizeFraction = value;
                this.OnPropertyChanged(nameof(this.SizeFraction));
            }
        }

        /// <summary>
        /// Nullable, so an unset value stays null rather than reading as 0.
        /// </summary>
        public double? SizeFractionWeightPercent
        {
            get => this.sizeFractionWeightPercent;
            set
            {
                this.sizeFractionWeightPercent = value;
                this.OnPropertyChanged(nameof(this.SizeFractionWeightPercent));
            }
        }

        public string Replicate
        {
            get => this.replicate;
            set
            {
                this.replicate = value;
                this.OnPropertyChanged(nameof(this.Replicate));
            }
        }

        public string SurveyDescription
        {
            get => this.surveyDescription;
            set
            {
                this.surveyDescription = value;
                this.OnPropertyChanged(nameof(this.SurveyDescription));
            }
        }

        public string SampleDescription
        {
            get => this.sampleDescription;
            set
            {
                this.sampleDescription = value;
                this.OnPropertyChanged(nameof(this.SampleDescription));
            }
        }

        public bool AutoCalculateBseThreshold
        {
            get => this.autoCalculateBseThreshold;
            set
            {
                this.autoCalculateBseThreshold = value;
                this.OnPropertyChanged(nameof(this.AutoCalculateBseThreshold));
            }
        }

        public string RelativePathToBseChannelPyramid
        {
            get => this.relativePathToBseChannelPyramid;
            set
            {
                this.relativePathToBseChannelPyramid = value;
                this.OnPropertyChanged(nameof(this.RelativePathToBseChannelPyramid));
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old object to the new one, so edits
        /// inside a detached properties object no longer reach this layer. Assigning the same
        /// reference does nothing and raises nothing.
        /// </summary>
        public IAnalyticsVisibleLayerProperties AnalyticsVisibleLayerProperties
        {
            get => this.analyticsVisibleLayerProperties;
            set
            {
                if (this.analyticsVisibleLayerProperties != value)
                {
                    if (this.analyticsVisibleLayerProperties != null) { this.analyticsVisibleLayerProperties.PropertyChanged -= AnalyticsVisibleLayerProperties_PropertyChanged; }
                    this.analyticsVisibleLayerProperties = value;
                    if (this.analyticsVisibleLayerProperties != null) { this.analyticsVisibleLayerProperties.PropertyChanged += AnalyticsVisibleLayerProperties_PropertyChanged; }
                    this.OnPropertyChanged(nameof(AnalyticsVisibleLayerProperties));
                }
            }
        }

        /// <summary>
        /// New instances start with this flag set to true.
        /// </summary>
        [DataMember(Name = "SkipEdgeParticles")]
        private bool skipEdgeParticles = true;

        public bool SkipEdgeParticles
        {
            get => this.skipEdgeParticles;
            set
            {
                // Notifies only on a real change, unlike the unguarded setters above.
                if (this.skipEdgeParticles != value)
                {
                    this.skipEdgeParticles = value;
                    this.OnPropertyChanged(nameof(SkipEdgeParticles));
                }
            }
        }

        public string SegmentationSettingsName
        {
            get => this.segmentationSettingsName;
            set
            {
                // String inequality compares contents, so assigning an equal string raises no
                // event.
                if (this.segmentationSettingsName != value)
                {
                    this.segmentationSettingsName = value;
                    this.OnPropertyChanged(nameof(SegmentationSettingsName));
                }
            }
        }

        /// <summary>
        /// Forwards a change inside the nested properties under a dotted name; for example, a
        /// change of SelectedChannelGroupGuid there arrives here as
        /// AnalyticsChannelProperties.SelectedChannelGroupGuid.
        /// </summary>
        private void AnalyticsVisibleLayerProperties_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged("AnalyticsChannelProperties." + e.PropertyName);
        }

        /// <summary>
        /// Copies the project name, acquisition flag, survey, sample, weight, size fraction, weight
        /// percent and replicate through the public setters, so each assignment raises
        /// PropertyChanged. The target gets its own cloned properties object rather than the
        /// source's reference. A null source value gives null here, and a value that is not
        /// ICloneable makes the cast throw InvalidCastException.
        /// </summary>
        public void CopyFrom(IAnalyticsLayerData sourceAnalyticsLayerData)
        {
            this.MineralogyProjectName = sourceAnalyticsLayerData.MineralogyProjectName;
            this.IsAcquisitionEnabled = sourceAnalyticsLayerData.IsAcquisitionEnabled;
            this.SurveyName = sourceAnalyticsLayerData.SurveyName;
            this.SampleName = sourceAnalyticsLayerData.SampleName;
            this.SampleWeight = sourceAnalyticsLayerData.SampleWeight;
            this.SizeFraction = sourceAnalyticsLayerData.SizeFraction;
            this.SizeFractionWeightPercent = sourceAnalyticsLayerData.SizeFractionWeightPercent;
            this.Replicate = sourceAnalyticsLayerData.Replicate;
            this.AnalyticsVisibleLayerProperties = (IAnalyticsVisibleLayerProperties) ((ICloneable) sourceAnalyticsLayerData.AnalyticsVisibleLayerProperties)?.Clone();
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no argument is passed, although
        /// every caller here passes nameof or a built string.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
