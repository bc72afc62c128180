/*
 * Tracks which screen layout is active and exposes the visibility and expansion state of the main
 * window's panels as bindable properties. Callers push, pop or replace entries in a layout history
 * and add or remove permitted layouts. After each change, UpdateActualLayout picks the newest
 * history entry that is still permitted, falling back to the first permitted layout and then to
 * DefaultLayout. Assigning ActualLayout calls Finish on the outgoing layout and Begin on the
 * incoming one, each with a LayoutPanelsSwitcher bound to this service for that call. Most panel
 * properties notify only on change, while the three tile-lock flags live in user-interface
 * settings rather than fields.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Maps.Plugins.Services
{
    public class LayoutService : ILayoutService, INotifyPropertyChanged
    {
        private readonly IUIPluginContainer uiPluginContainer;
        private readonly IConfigurationService configurationService;

        /// <summary>
        /// Ordered oldest to newest, with the last entry being the most recent request. It is a
        /// public field, so outside code can change it without UpdateActualLayout running.
        /// </summary>
        public IList<ILayout> layoutHistory = new List<ILayout>();

        private bool canChangeProject = true;
        private ILayout actualLayout = null;
        private ILayout defaultLayout = null;
        private ILayout rightPanelLayout = null;
        private ILayout fineAlignmentLayout = null;
        private ILayout manualStitchAlignmentLayout = null;
        private ILayout liveImagingLayout = null;
        private ILayout zStackViewerLayout = null;
        private ILayout volumeScopeLayout = null;
        private Visibility jobControlVisibility = Visibility.Visible;
        /// <summary>
        /// Layouts currently allowed to become active. The same layout may appear more than once,
        /// since AddRange does no duplicate check.
        /// </summary>
        private List<ILayout> permittedLayouts = new List<ILayout>();
        private Visibility liveImagingVisibility = Visibility.Collapsed;
        private bool mainControlsIsExpanded = true;
        private bool mainControlsAvailable = true;
        private Visibility mainControlsVisibility = Visibility.Visible;
        private Visibility mainViewerVisibility = Visibility.Visible;
        private Visibility manualStitchAlignmentVisibility = Visibility.Collapsed;
        private bool microscopePanelIsExpanded = true;
        private Visibility microscopePanelVisibility = Visibility.Collapsed;
        private bool sitePanelAllowed = false;
        private Visibility miniViewerVisibility = Visibility.Collapsed;
        private Visibility pluginPanelVisibility = Visibility.Collapsed;
        private Visibility rangeEditPanelVisibility = Visibility.Collapsed;
        private Visibility rightPanelVisibility = Visibility.Visible;
        private Visibility zStackViewerVisibility = Visibility.Collapsed;
        private bool workflowPanelAvailable = true;
        private Visibility workflowPanelVisibility = Visibility.Collapsed;

        /// <summary>
        /// The configuration service is resolved once here and used by the tile-lock properties.
        /// The plugin container is queried each time AllowMicroscopeControls is read.
        /// </summary>
        public LayoutService(IUIPluginContainer uiPluginContainer)
        {
            this.uiPluginContainer = uiPluginContainer;
            this.configurationService = MapsServices.GetService<IConfigurationService>();
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Pushes layout onto the history. It becomes active only if it is permitted; otherwise an
        /// older permitted entry or a fallback is chosen.
        /// </summary>
        public void ProceedToLayout(ILayout layout)
        {
            this.layoutHistory.Add(layout);
            UpdateActualLayout();
        }

        /// <summary>
        /// Removes only the most recent occurrence of layout, so history [A, B, A] becomes [A, B].
        /// If layout is absent, nothing is removed, but the actual layout is still recomputed.
        /// </summary>
        public void ReturnFromLayout(ILayout layout)
        {
            for (var i = this.layoutHistory.Count - 1; i >= 0; i--)
            {
                if (this.layoutHistory[i] == layout)
                {
                    this.layoutHistory.RemoveAt(i);
                    break;
                }
            }
            UpdateActualLayout();
        }

        /// <summary>
        /// Discards the whole history so layout is the only entry, then recomputes.
        /// </summary>
        public void SwitchToLayout(ILayout layout)
        {
            this.layoutHistory.Clear();
            this.layoutHistory.Add(layout);
            UpdateActualLayout();
        }

        /// <summary>
        /// Same as UpdateActualLayout, except a fallback choice (first permitted or default layout)
        /// is also appended to the history.
        /// </summary>
        public void SwitchToHistoricPermittedLayout()
        {
            UpdateActualLayout(true);
        }

        /// <summary>
        /// Adding permitted layouts can reactivate an older history entry that was blocked before.
        /// </summary>
        public void AddToPermittedLayouts(IList<ILayout> layouts)
        {
            this.permittedLayouts.AddRange(layouts);
            UpdateActualLayout();
        }

        /// <summary>
        /// List.Remove drops only the first occurrence, so a layout added twice stays permitted
        /// after one removal.
        /// </summary>
        public void RemoveFromPermittedLayouts(IList<ILayout> layouts)
        {
            foreach (var layout in layouts)
            {
                this.permittedLayouts.Remove(layout);
            }
            UpdateActualLayout();
        }

        /// <summary>
        /// With history [A, B, C] and permitted [A, B], B is selected. With permitted [D] and no
        /// permitted history entry, D is selected. With nothing permitted, DefaultLayout is
        /// selected, which may be null.
        /// </summary>
        public void UpdateActualLayout(bool updateHistory = false)
        {
            // Scanning newest to oldest, the first permitted entry wins and nothing is appended to
            // the history.
            for (var i = this.layoutHistory.Count - 1; i >= 0; i--)
            {
                if (this.permittedLayouts.Contains(this.layoutHistory[i]))
                {
                    this.ActualLayout = this.layoutHistory[i];
                    return;
                }
            }

            // Reached when no history entry is permitted. The first permitted layout in insertion
            // order is used.
            if (this.permittedLayouts.Count > 0)
            {
                if (updateHistory)
                {
                    this.layoutHistory.Add(this.permittedLayouts[0]);
                }
                this.ActualLayout = this.permittedLayouts[0];
                return;
            }
            if (updateHistory)
            {
                this.layoutHistory.Add(this.DefaultLayout);
            }
            this.ActualLayout = this.DefaultLayout;
        }

        #region ILayoutService

        public bool CanChangeProject
        {
            get
            {
                return this.canChangeProject;
            }
            set
            {
                if (this.canChangeProject != value)
                {
                    this.canChangeProject = value;
                    OnPropertyChanged("CanChangeProject");
                }
            }
        }
        /// <summary>
        /// AsReadOnly wraps the live list, so callers see later additions and removals but cannot
        /// modify it through this view.
        /// </summary>
        public IList<ILayout> PermittedLayouts
        {
            get
            {
                return this.permittedLayouts.AsReadOnly();
            }
        }

        /// <summary>
        /// Set only through UpdateActualLayout. Assigning the same reference does nothing, so Begin
        /// and Finish are not repeated.
        /// </summary>
        public ILayout ActualLayout
        {
            get
            {
                return this.actualLayout;
            }
            private set
            {
                if (this.actualLayout != value)
                {
                    if (this.actualLayout != null)
                    {
                        // The switcher's LayoutService is set only while Finish runs and is
                        // cleared right after the call returns.
                        LayoutPanelsSwitcher oldLayoutSwitcher = new LayoutPanelsSwitcher();
                        oldLayoutSwitcher.LayoutService = this;
                        this.actualLayout.Finish(oldLayoutSwitcher);
                        oldLayoutSwitcher.LayoutService = null;
                        oldLayoutSwitcher = null;
                    }
                    // Finish on the old layout completes before the field changes and before Begin
                    // runs on the new one.
                    this.actualLayout = value;
                    if (this.actualLayout != null)
                    {
                        LayoutPanelsSwitcher newLayoutSwitcher = new LayoutPanelsSwitcher();
                        newLayoutSwitcher.LayoutService = this;
                        this.actualLayout.Begin(newLayoutSwitcher);
                        newLayoutSwitcher.LayoutService = null;
                        newLayoutSwitcher = null;
                    }
                    // Raised only after Begin has returned.
                    OnPropertyChanged("ActualLayout");
                }
            }
        }

        /// <summary>
        /// Stored without notification, and assigning it does not recompute the actual layout. It
        /// takes effect at the next UpdateActualLayout that falls through to it.
        /// </summary>
        public ILayout DefaultLayout
        {
            get
            {
                return this.defaultLayout;
            }
            set
            {
                this.defaultLayout = value;
            }
        }

        /// <summary>
        /// This and the following layout slots are plain stored references, with no change
        /// notification and no part in layout selection within this class.
        /// </summary>
        public ILayout RightPanelLayout
        {
            get
            {
                return this.rightPanelLayout;
            }
            set
            {
                this.rightPanelLayout = value;
            }
        }

        public ILayout FineAlignmentLayout
        {
            get
            {
                return this.fineAlignmentLayout;
            }
            set
            {
                this.fineAlignmentLayout = value;
            }
        }

        public ILayout ManualStitchAlignmentLayout
        {
            get
            {
                return this.manualStitchAlignmentLayout;
            }
            set
            {
                this.manualStitchAlignmentLayout = value;
            }
        }

        public ILayout LiveImagingLayout
        {
            get
            {
                return this.liveImagingLayout;
            }
            set
            {
                this.liveImagingLayout = value;
            }
        }

        public ILayout ZStackViewerLayout
        {
            get
            {
                return this.zStackViewerLayout;
            }
            set
            {
                this.zStackViewerLayout = value;
            }
        }

        public ILayout VolumeScopeLayout
        {
            get
            {
                return this.volumeScopeLayout;
            }
            set
            {
                this.volumeScopeLayout = value;
            }
        }

        /// <summary>
        /// Each access fetches IUserInterfaceSettings from the configuration service, so the value
        /// lives in settings, not in this object, and no PropertyChanged is raised.
        /// </summary>
        public bool TilesXYLocked
        {
            get { return configurationService.GetSettings<IUserInterfaceSettings>().TilesXYLocked; }
            set { configurationService.GetSettings<IUserInterfaceSettings>().TilesXYLocked = value; }
        }

        public bool TileHFWLocked
        {
            get { return configurationService.GetSettings<IUserInterfaceSettings>().TileHFWLocked; }
            set { configurationService.GetSettings<IUserInterfaceSettings>().TileHFWLocked = value; }
        }

        public bool TotalHFWLocked
        {
            get { return configurationService.GetSettings<IUserInterfaceSettings>().TotalHFWLocked; }
            set { configurationService.GetSettings<IUserInterfaceSettings>().TotalHFWLocked = value; }
        }

        /// <summary>
        /// Like most panel properties below, the setter raises PropertyChanged only when the value
        /// actually changes.
        /// </summary>
        public Visibility JobControlVisibility
        {
            get
            {
                return this.jobControlVisibility;
            }
            set
            {
                if (this.jobControlVisibility != value)
                {
                    this.jobControlVisibility = value;
                    OnPropertyChanged("JobControlVisibility");
                }
            }
        }

        public Visibility LiveImagingVisibility
        {
            get
            {
                return this.liveImagingVisibility;
            }
            set
            {
                if (this.liveImagingVisibility != value)
                {
                    this.liveImagingVisibility = value;
                    OnPropertyChanged("LiveImagingVisibility");
                }
            }
        }

        public bool MainControlsIsExpanded
        {
            get
            {
                return this.mainControlsIsExpanded;
            }
            set
            {
                if (this.mainControlsIsExpanded != value)
                {
                    this.mainControlsIsExpanded = value;
                    OnPropertyChanged("MainControlsIsExpanded");
                }
            }
        }

        public bool MainControlsAvailable
        {
            get
            {
                return this.mainControlsAvailable;
            }
            set
            {
                if (this.mainControlsAvailable != value)
                {
                    this.mainControlsAvailable = value;
                    OnPropertyChanged("MainControlsAvailable");
                }
            }
        }

        public Visibility MainControlsVisibility
        {
            get
            {
                return this.mainControlsVisibility;
            }
            set
            {
                if (this.mainControlsVisibility != value)
                {
                    this.mainControlsVisibility = value;
                    OnPropertyChanged("MainControlsVisibility");
                }
            }
        }

        public Visibility MainViewerVisibility
        {
            get
            {
                return this.mainViewerVisibility;
            }
            set
            {
                if (this.mainViewerVisibility != value)
                {
                    this.mainViewerVisibility = value;
                    OnPropertyChanged("MainViewerVisibility");
                }
            }
        }

        public Visibility ManualStitchAlignmentVisibility
        {
            get
            {
                return this.manualStitchAlignmentVisibility;
            }
            set
            {
                if (this.manualStitchAlignmentVisibility != value)
                {
                    this.manualStitchAlignmentVisibility = value;
                    OnPropertyChanged("ManualStitchAlignmentVisibility");
                }
            }
        }

        /// <summary>
        /// Reads false whenever no IMicroscopeControl is registered in the plugin container,
        /// whatever value was stored. The stored value is kept and returned again once such a
        /// control exists.
        /// </summary>
        public bool MicroscopePanelIsExpanded
        {
            get
            {
                return this.AllowMicroscopeControls && this.microscopePanelIsExpanded;
            }
            set
            {
                if (this.microscopePanelIsExpanded != value)
                {
                    this.microscopePanelIsExpanded = value;
                    OnPropertyChanged("MicroscopePanelIsExpanded");
                }
            }
        }

        /// <summary>
        /// Returns Collapsed while no microscope control is registered. The setter still stores and
        /// notifies the requested value.
        /// </summary>
        public Visibility MicroscopePanelVisibility
        {
            get
            {
                if (this.AllowMicroscopeControls)
                {
                    return this.microscopePanelVisibility;
                }
                return Visibility.Collapsed;
            }
            set
            {
                if (this.microscopePanelVisibility != value)
                {
                    this.microscopePanelVisibility = value;
                    OnPropertyChanged("MicroscopePanelVisibility");
                }
            }
        }

        public bool SitePanelAllowed
        {
            get
            {
                return this.sitePanelAllowed;
            }
            set
            {
                if (this.sitePanelAllowed != value)
                {
                    this.sitePanelAllowed = value;
                    OnPropertyChanged("SitePanelAllowed");
                }
            }
        }


        public Visibility MiniViewerVisibility
        {
            get
            {
                return this.miniViewerVisibility;
            }
            set
            {
                if (this.miniViewerVisibility != value)
                {
                    this.miniViewerVisibility = value;
                    OnPropertyChanged("MiniViewerVisibility");
                }
            }
        }

        public Visibility PluginPanelVisibility
        {
            get
            {
                return this.pluginPanelVisibility;
            }
            set
            {
                if (this.pluginPanelVisibility != value)
                {
                    this.pluginPanelVisibility = value;
                    OnPropertyChanged("PluginPanelVisibility");
                }
            }
        }

        public Visibility RangeEditPanelVisibility
        {
            get
            {
                return this.rangeEditPanelVisibility;
            }
            set
            {
                if (this.rangeEditPanelVisibility != value)
                {
                    this.rangeEditPanelVisibility = value;
                    OnPropertyChanged("RangeEditPanelVisibility");
                }
            }
        }

        /// <summary>
        /// Unlike the change-checked properties, this setter raises PropertyChanged on every
        /// assignment, even with the same value.
        /// </summary>
        public Visibility ZStackViewerVisibility
        {
            get
            {
                return this.zStackViewerVisibility;
            }
            set
            {
                this.zStackViewerVisibility = value;
                OnPropertyChanged("ZStackViewerVisibility");
            }
        }

        public bool WorkflowPanelAvailable
        {
            get
            {
                return this.workflowPanelAvailable;
            }
            set
            {
                if (this.workflowPanelAvailable != value)
                {
                    this.workflowPanelAvailable = value;
                    OnPropertyChanged("WorkflowPanelAvailable");
                }
            }
        }

        // derived properties
        public bool AllowMicroscopeControls => uiPluginContainer.GetControls<IMicroscopeControl>().Count > 0;

        /// <summary>
        /// Also notifies on every assignment without comparing against the current value.
        /// </summary>
        public Visibility RightPanelVisibility
        {
            get
            {
                return this.rightPanelVisibility;
            }
            set
            {
                this.rightPanelVisibility = value;
                OnPropertyChanged("RightPanelVisibility");
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Sits inside the INotifyPropertyChanged region but is an ordinary panel property. It too
        /// notifies on every set.
        /// </summary>
        public Visibility WorkflowPanelVisibility
        {
            get
            {
                return this.workflowPanelVisibility;
            }
            set
            {
                this.workflowPanelVisibility = value;
                OnPropertyChanged("WorkflowPanelVisibility");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call makes raising the event with no subscribers a no-op. The name
        /// passed must match the property name exactly for bindings to refresh.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
