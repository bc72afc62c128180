/*
 * Exposes the host layout's panel state to plugin code as plain booleans, forwarding each read and
 * write to the LayoutService held in one settable property. Panels backed by visibility translate
 * between bool and the WPF Visibility enum, while expansion, availability and permission flags
 * pass straight through. Nothing is cached here, so every read reflects the service's current
 * value and every write reaches the service at once.
 */
namespace Maps.Plugins.Services
{
    using System.Windows;
    using Maps.Plugins.Interfaces.Services;

    /// <summary>
    /// This class serves to provide controlled programmatic access to panels from within plugin code.
    /// It serves to separate layout panel switch logic from business logic.
    /// </summary>
    internal class LayoutPanelsSwitcher : ILayoutPanelsSwitcher
    {
        private LayoutService layoutService;
        /// <summary>
        /// Must be assigned before any other property is used: every getter and setter below
        /// dereferences it, so a null service makes them throw NullReferenceException. Reassigning
        /// points all later reads and writes at the new service, and the old one keeps whatever
        /// values it last received.
        /// </summary>
        public LayoutService LayoutService
        {
            get
            {
                return this.layoutService;
            }
            set
            {
                if (this.layoutService != value)
                {
                    this.layoutService = value;
                }
            }
        }
        /// <summary>
        /// Reads true only when the service reports Visible, so Hidden and Collapsed both read as
        /// false. Writing false stores Collapsed rather than Hidden, so in WPF the panel gives up
        /// its layout space instead of leaving a blank gap. Every other IsVisible property in this
        /// class uses the same mapping.
        /// </summary>
        public bool JobControlIsVisible
        {
            get
            {
                return this.LayoutService.JobControlVisibility == Visibility.Visible;
            }
            set
            {
                // Example: setting true and then false leaves JobControlVisibility at Collapsed,
                // and a later read gives false; a Hidden value written by other code would also
                // read as false here.
                this.LayoutService.JobControlVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool LiveImagingIsVisible
        {
            get
            {
                return this.LayoutService.LiveImagingVisibility == Visibility.Visible;
            }
            set
            {
                this.LayoutService.LiveImagingVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Passes the bool through unchanged, unlike the visibility properties; expanded state sits
        /// in its own service property, independent of MainControlsIsVisible on this side.
        /// </summary>
        public bool MainControlsIsExpanded
        {
            get
            {
                return this.LayoutService.MainControlsIsExpanded;
            }

            set
            {
                this.LayoutService.MainControlsIsExpanded = value;
            }
        }

        /// <summary>
        /// Availability is a separate flag from visibility and expansion; this class keeps no link
        /// between them and leaves any interplay to LayoutService.
        /// </summary>
        public bool MainControlsAvailable
        {
            get
            {
                return this.LayoutService.MainControlsAvailable;
            }
            set
            {
                this.LayoutService.MainControlsAvailable = value;
            }
        }

        public bool MainControlsIsVisible
        {
            get
            {
                return this.LayoutService.MainControlsVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.MainControlsVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool MainViewerIsVisible
        {
            get 
            {
                return this.LayoutService.MainViewerVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.MainViewerVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        public bool ManualStitchAlignmentIsVisible
        {
            get
            {
                return this.LayoutService.ManualStitchAlignmentVisibility == Visibility.Visible;
            }
            set
            {
                this.LayoutService.ManualStitchAlignmentVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool MicroscopePanelIsExpanded
        {
            get
            {
                return this.LayoutService.MicroscopePanelIsExpanded;
            }

            set
            {
                this.LayoutService.MicroscopePanelIsExpanded = value;
            }
        }

        public bool WorkflowPanelAvailable
        {
            get
            {
                // Reads and writes the backing field directly rather than through the property;
                // the property getter only returns that field, so the result and the null
                // precondition are the same.
                return layoutService.WorkflowPanelAvailable;
            }
            set
            {
                layoutService.WorkflowPanelAvailable = value;
            }
        }

        public bool MicroscopePanelIsVisible
        {
            get
            {
                return this.LayoutService.MicroscopePanelVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.MicroscopePanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool SitePanelAllowed
        {
            get
            {
                return this.LayoutService.SitePanelAllowed;
            }
            set
            {
                this.LayoutService.SitePanelAllowed = value;
            }
        }

        public bool MiniViewerIsVisible
        {
            get
            {
                return this.LayoutService.MiniViewerVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.MiniViewerVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool PluginPanelIsVisible
        {
            get
            {
                return this.LayoutService.PluginPanelVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.PluginPanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool RangeEditPanelIsVisible
        {
            get
            {
                return this.LayoutService.RangeEditPanelVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.RangeEditPanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool ZStackViewerIsVisible
        {
            get
            {
                return this.LayoutService.ZStackViewerVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.ZStackViewerVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool CanChangeProject
        {
            get
            {
                return this.LayoutService.CanChangeProject;
            }
            set
            {
                // Pass-through flag: the value is stored on LayoutService as given, with no check
                // or conversion here.
                this.LayoutService.CanChangeProject = value;
            }
        }

        public bool RightPanelIsVisible
        {
            get
            {
                return this.LayoutService.RightPanelVisibility == Visibility.Visible;
            }

            set
            {
                this.LayoutService.RightPanelVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }



    }
}
