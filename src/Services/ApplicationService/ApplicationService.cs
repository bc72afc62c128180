/*
 * Adapts the host application and its project watcher to the plugin-facing application service.
 * Host start, close, project change and project save notifications are re-raised as this service's
 * own events, and the current project is held as an adapter. The service also runs application
 * states. A sequence added with AddStateSequence asks to start through WantsToStart, an
 * ApplicationStateSequenceController steps through its states, and SetCurrentState finishes the
 * old state, swaps the permitted layouts and begins the new state. When a sequence finishes,
 * DefaultState becomes current again. Initialize must run before any state is set, because it
 * creates the controller and fetches the layout service.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Data;

namespace Maps.Plugins.Services.Services.ApplicationService
{
    public class ApplicationService : IApplicationService
    {
        private ILayoutService layoutService;
        private IConfigurationService configurationService;
        /// <summary>
        /// The controller is created in Initialize. Its CurrentStateChanged event drives
        /// SetCurrentState, and its Finished event ends the current sequence.
        /// </summary>
        private ApplicationStateSequenceController sequenceController;
        private IApplicationState defaultState;
        private IApplicationState currentState;
        private IApplicationStateSequence currentSequence;
        private IPerseusApplication Application { get; set; }
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        /// <summary>
        /// These are the sequences added through AddStateSequence. Each one stays subscribed to
        /// WantsToStart until it is removed.
        /// </summary>
        private List<IApplicationStateSequence> stateSequences = new List<IApplicationStateSequence>();

        public ApplicationService(IPerseusApplication application)
        {
            Application = application;
        }

        public void Initialize()
        {
            layoutService = ((IServiceLocator)Application.ServiceContainer).GetService<ILayoutService>();
            configurationService = MapsServices.GetService<IConfigurationService>();

            sequenceController = new ApplicationStateSequenceController();
            sequenceController.CurrentStateChanged += sequenceController_CurrentStateChanged;
            sequenceController.Finished += sequenceController_Finished;

            // CurrentProject is cleared here and set only when the project watcher reports a
            // change, so it stays null until ProjectChanged fires.
            CurrentProject = null;
            Application.ProjectWatcher.ProjectChanging += ProjectWatcher_ProjectChanging;
            Application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            projectService.CurrentProjectHasBeenSaved += ProjectManager_CurrentProjectHasBeenSaved;
            projectService.CurrentProjectWillBeSaved += ProjectManager_CurrentProjectWillBeSaved;
            Application.Closing += Application_Closing;
            Application.Started += Application_Started;
        }

        /// <summary>
        /// The save notifications are re-raised with EventArgs.Empty, so subscribers do not receive
        /// the project manager's event arguments.
        /// </summary>
        private void ProjectManager_CurrentProjectWillBeSaved(object sender, CurrentProjectWillBeSavedEventArgs e)
        {
            CurrentProjectWillBeSaved?.Invoke(this, EventArgs.Empty);
        }

        private void ProjectManager_CurrentProjectHasBeenSaved(object sender, CurrentProjectHasBeenSavedEventArgs e)
        {
            Log.Trace("Project \"" + e.CurrentProject.DisplayName + "\" saved");
            CurrentProjectHasBeenSaved?.Invoke(this, EventArgs.Empty);
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            // The new project is wrapped before CurrentProjectChanged fires, so handlers already
            // see the new CurrentProject.
            CurrentProject = Adapters.CreateAdapter(e.NewProject);
            CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
            Log.Trace("CurrentProjectChanged");
        }

        private void ProjectWatcher_ProjectChanging(object sender, EventArgs e)
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
            Log.Trace("CurrentProjectChanging");
        }

        private void Application_Started(object sender, EventArgs e)
        {
            Started?.Invoke(this, EventArgs.Empty);
        }

        private void Application_Closing(object sender, EventArgs e)
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Closing;

        public event EventHandler Started;

        public IProject CurrentProject { get; private set; }

        public event EventHandler CurrentProjectChanging;

        public event EventHandler CurrentProjectChanged;

        public Version Version => Application.PerseusApplicationInfo.Version;

        /// <summary>
        /// This is a fixed value reported to plugins, independent of the host Version.
        /// </summary>
        public Version PluginInterfaceVersion => new Version(3, 1);

        public bool IsOfflineViewer => Application.PerseusApplicationInfo.IsOfflineViewer;

        /// <summary>
        /// This is true only when the host's CurrentPlatform equals "Offline". A missing
        /// application or application info gives false instead of throwing.
        /// </summary>
        public bool IsOfflinePlugin => Application != null
                                    && Application.PerseusApplicationInfo != null
                                    && Application.PerseusApplicationInfo.CurrentPlatform.Equals("Offline");

        public bool IsOnline => Application != null
                             && Application.IsOnline;

        public IApplicationState DefaultState
        {
            get { return defaultState; }
            set
            {
                // A new default is activated only when no state is current. A running state stays
                // in place until its sequence ends and CurrentSequence switches back to
                // DefaultState.
                if (defaultState != value)
                {
                    defaultState = value;

                    if (defaultState != null
                     && CurrentState == null)
                    {
                        SetCurrentState(defaultState, false, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// The order matters. First the old state's OnFinish runs and its layouts are withdrawn.
        /// Then CurrentStateChanged fires, before the new state has begun. Finally the new layouts
        /// are permitted, the historic permitted layout is restored, and OnBegin runs with
        /// CurrentData. Passing null only finishes the old state, and passing the state that is
        /// already current does nothing.
        /// </summary>
        private void SetCurrentState(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            if (currentState != state)
            {
                if (currentState != null)
                {
                    currentState.OnFinish(isUndo);
                    if (currentState.Layouts != null)
                    {
                        layoutService.RemoveFromPermittedLayouts(currentState.Layouts);
                    }
                }

                currentState = state;

                OnCurrentStateChanged();

                if (currentState != null)
                {
                    if (currentState.Layouts != null)
                    {
                        layoutService.AddToPermittedLayouts(currentState.Layouts);
                    }

                    // This runs for every non-null state, even one without layouts, so
                    // layoutService must already have been set by Initialize.
                    layoutService.SwitchToHistoricPermittedLayout();
                    currentState.OnBegin(CurrentData, hasPrev, hasNext, isUndo);
                }
            }
        }

        public IApplicationState CurrentState => currentState;

        private IApplicationData CurrentData { get; set; }

        public IApplicationStateSequence CurrentSequence
        {
            get { return currentSequence; }
            // A new sequence is handed to the controller and started at its first state. Start
            // throws NotSupportedException for an empty sequence after currentSequence has already
            // been assigned. Clearing the sequence detaches the controller and makes DefaultState
            // current again. CurrentSequenceChanged fires in both cases.
            private set
            {
                if (currentSequence != value)
                {
                    if (currentSequence != null)
                    {
                        sequenceController.Sequence = null;
                    }

                    currentSequence = value;

                    if (currentSequence != null)
                    {
                        sequenceController.Sequence = currentSequence;
                        sequenceController.Start();
                    }
                    else
                    {
                        SetCurrentState(DefaultState, false, false, false);
                    }

                    OnCurrentSequenceChanged(value);
                }
            }
        }

        public IReadOnlyCollection<IApplicationStateSequence> AvailableSequences
        {
            get { return stateSequences.AsReadOnly(); }
        }

        /// <summary>
        /// The controller's flags pass straight through, so each state's OnBegin learns whether
        /// earlier or later steps exist and whether it was reached by going back.
        /// </summary>
        private void sequenceController_CurrentStateChanged(object sender,
            CurrentApplicationStateEventArgs e)
        {
            SetCurrentState(e.State, e.HasPrev, e.HasNext, e.IsUndo);
        }

        /// <summary>
        /// CurrentSequence is cleared first, which makes DefaultState current while CurrentData
        /// still holds the finished sequence's data. The data is dropped only afterwards.
        /// </summary>
        private void sequenceController_Finished(object sender, EventArgs e)
        {
            CurrentSequence = null;
            CurrentData = null;
        }

        /// <summary>
        /// Requests are ignored while another sequence runs. The data is stored before the sequence
        /// is set, so the first state's OnBegin receives it.
        /// </summary>
        private void sequence_WantsToStart(object sender, ApplicationDataEventArgs e)
        {
            if (CurrentSequence == null)
            {
                CurrentData = e.Data;
                CurrentSequence = sender as IApplicationStateSequence;
            }
        }

        public void AddStateSequence(IApplicationStateSequence sequence)
        {
            // List.Contains uses equality, so adding the same sequence twice throws instead of
            // subscribing WantsToStart a second time.
            if (stateSequences.Contains(sequence))
            {
                throw new ArgumentException("Given sequence is already in the list!");
            }

            stateSequences.Add(sequence);
            sequence.WantsToStart += sequence_WantsToStart;

            OnStateSequenceAdded(sequence);
        }

        public void RemoveStateSequence(IApplicationStateSequence sequence)
        {
            // A sequence that was never added throws. Otherwise WantsToStart is unsubscribed, so
            // the sequence can no longer ask to start.
            if (!stateSequences.Contains(sequence))
            {
                throw new ArgumentException("Given sequence is not in the list!");
            }

            sequence.WantsToStart -= sequence_WantsToStart;
            stateSequences.Remove(sequence);

            OnStateSequenceRemoved(sequence);
        }

        public event EventHandler CurrentStateChanged;

        public event EventHandler<ApplicationSequenceEventArgs> CurrentSequenceChanged, StateSequenceAdded, StateSequenceRemoved;

        public event EventHandler CurrentProjectWillBeSaved, CurrentProjectHasBeenSaved;

        #region Helper methods

        private void OnCurrentStateChanged()
        {
            CurrentStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCurrentSequenceChanged(IApplicationStateSequence sequence)
        {
            CurrentSequenceChanged?.Invoke(this, new ApplicationSequenceEventArgs(sequence));
        }

        private void OnStateSequenceAdded(IApplicationStateSequence sequence)
        {
            StateSequenceAdded?.Invoke(this, new ApplicationSequenceEventArgs(sequence));
        }

        private void OnStateSequenceRemoved(IApplicationStateSequence sequence)
        {
            StateSequenceRemoved?.Invoke(this, new ApplicationSequenceEventArgs(sequence));
        }

        private void OnCurrentProjectSaved()
        {
            CurrentProjectHasBeenSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// This returns 0 when no project is open; otherwise it returns the project's own figure.
        /// </summary>
        public long GetAvailableDiskSpace()
        {
            long diskSpace = 0;

            PerseusProject project = projectService.CurrentProject;
            if (project != null)
            {
                diskSpace = project.GetAvailableDiskSpace();
            }

            return diskSpace;
        }

        #endregion Helper methods

        /// <summary>
        /// This delegates to the configuration service fetched in Initialize, so it depends on
        /// Initialize having run.
        /// </summary>
        public T GetSettings<T>()
        {
            return configurationService.GetSettings<T>();
        }

        public IPerseusApplication GetApplication()
        {
            return Application;
        }
    }
}
