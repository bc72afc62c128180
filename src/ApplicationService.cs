/*
 * Connects the Perseus host application to plugins. It re-raises the host's project, save and
 * closing events, wrapping each new project in an adapter, and it runs application state
 * sequences. Initialize must be called after construction, because it resolves the layout and
 * configuration services and wires every event handler. A registered sequence asks to start
 * through WantsToStart, and the service hands it to an internal
 * ApplicationStateSequenceController. The controller walks the states on their Next, Prev and
 * Cancel events and reports each change back. Each change moves layouts in and out of the
 * permitted set, and when a sequence ends the service returns to DefaultState.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Common.Services.LoggingService;
using Maps.Common.Services.Logging;
using Maps.Plugins.Adapters;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.LicenseService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Services.Properties;
using Rendario.Applications.Perseus.Interfaces.Settings;
using Rendario.Stitching.Algorithms.Common;
using Rendario.Stitching.Types;
using Maps.Common;

namespace Maps.Plugins.Services
{
    public class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Null until Initialize runs; SetCurrentState dereferences it whenever the new state is
        /// non-null, so DefaultState should be assigned only after Initialize.
        /// </summary>
        private ILayoutService layoutService;

        private IConfigurationService configurationService;

        private IPerseusApplication Application { get; set; }

        /// <summary>
        /// Looked up from MapsServices on every access rather than cached, so whatever service is
        /// registered at that moment is used.
        /// </summary>
        private static IAdapterLoggingService loggingService
        {
            get
            {
                return MapsServices.GetService<IAdapterLoggingService>();
            }
        }

        private IProjectService projectService
        {
            get
            {
                return MapsServices.GetService<IProjectService>();
            }
        }

        /// <summary>
        /// Created in Initialize and shared by all sequences; it drives one sequence at a time, the
        /// one held in CurrentSequence.
        /// </summary>
        private ApplicationStateSequenceController sequenceController;

        /// <summary>
        /// Only sequences registered here have their WantsToStart requests handled;
        /// AddStateSequence rejects duplicates.
        /// </summary>
        private List<IApplicationStateSequence> stateSequences = new List<IApplicationStateSequence>();

        public ApplicationService(IPerseusApplication application)
        {
            Application = application;
        }

        /// <summary>
        /// Needs to run once before use. A second call would subscribe every handler again, and
        /// each event would then be handled twice.
        /// </summary>
        public void Initialize()
        {
            layoutService = Application.ServiceContainer.GetService<ILayoutService>();
            configurationService = MapsServices.GetService<IConfigurationService>();

            sequenceController = new ApplicationStateSequenceController();
            sequenceController.CurrentStateChanged += sequenceController_CurrentStateChanged;
            sequenceController.Finished += sequenceController_Finished;

            // Stays null until the host raises ProjectChanged.
            CurrentProject = null;

            Application.ProjectWatcher.ProjectChanging += ProjectWatcher_ProjectChanging;
            Application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;

            projectService.CurrentProjectHasBeenSaved += ProjectManager_CurrentProjectHasBeenSaved;
            projectService.CurrentProjectWillBeSaved += ProjectManager_CurrentProjectWillBeSaved;

            Application.Closing += Application_Closing;
        }

        private void ProjectManager_CurrentProjectWillBeSaved(object sender, CurrentProjectWillBeSavedEventArgs e)
        {
            // Save notifications go to both the log and the database, unlike the project change
            // handlers, and are relayed to plugin subscribers with empty arguments.
            loggingService.LogInfo("ApplicationService.CurrentProjectWillBeSaved", Originator.ApplicationService, LogTarget.LogAndDatabase);
            CurrentProjectWillBeSaved?.Invoke(this, EventArgs.Empty);
        }

        private void ProjectManager_CurrentProjectHasBeenSaved(object sender, CurrentProjectHasBeenSavedEventArgs e)
        {
            loggingService.LogInfo("ApplicationService.CurrentProjectHasBeenSaved", Originator.ApplicationService, LogTarget.LogAndDatabase);
            CurrentProjectHasBeenSaved?.Invoke(this, EventArgs.Empty);
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            // The adapter is created before subscribers are told, so CurrentProjectChanged
            // handlers already see the new CurrentProject.
            CurrentProject = Adapters.Adapters.CreateAdapter(e.NewProject);
            
            CurrentProjectChanged?.Invoke(this, EventArgs.Empty);

            loggingService.LogInfo("ApplicationService.CurrentProjectChanged", Originator.ApplicationService);
        }

        private void ProjectWatcher_ProjectChanging(object sender, EventArgs e)
        {
            // CurrentProject still holds the previous adapter while this event runs.
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);

            loggingService.LogInfo("ApplicationService.CurrentProjectChanging", Originator.ApplicationService);
        }

        public event EventHandler Closing;

        private void Application_Closing(object sender, EventArgs e)
        {
            Closing?.Invoke(this, EventArgs.Empty);
        }

        public IProject CurrentProject { get; private set; }

        public event EventHandler CurrentProjectChanging;

        public event EventHandler CurrentProjectChanged;

        public Version Version
        {
            get
            {
                return Application.PerseusApplicationInfo.Version;
            }
        }

        public Version PluginInterfaceVersion
        {
            get
            {
                // Fixed at 3.1, independent of the host Version above.
                return new Version(3, 1);
            }
        }

        public bool IsOfflineViewer
        {
            get
            {
                return Application.PerseusApplicationInfo.IsOfflineViewer;
            }
        }

        public bool IsOfflinePlugin
        {
            get
            {
                // Unlike IsOfflineViewer, this returns false instead of failing when the
                // application or its info is null.
                return Application != null && Application.PerseusApplicationInfo != null && Application.PerseusApplicationInfo.CurrentPlatform.Equals("Offline");
            }
        }
#region Application States and Sequences

        private IApplicationState defaultState;
        /// <summary>
        /// Setting a non-null default switches to it only when no state is active. An active state
        /// keeps running, and the default is used later when CurrentSequence is cleared.
        /// </summary>
        public IApplicationState DefaultState
        {
            get
            {
                return defaultState;
            }
            set
            {
                if (defaultState != value)
                {
                    defaultState = value;

                    if (defaultState != null && CurrentState == null)
                    {
                        SetCurrentState(defaultState, false, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the active state in a fixed order: old state's OnFinish, removal of its layouts,
        /// field update, CurrentStateChanged, then the new state's layouts, a layout switch and
        /// OnBegin with CurrentData. Passing the current state does nothing, and passing null only
        /// finishes the old state.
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
                        // Removing the old layouts before adding the new ones keeps only the
                        // active state's layouts in the permitted set.
                        layoutService.RemoveFromPermittedLayouts(currentState.Layouts);
                    }
                }

                currentState = state;

                // Raised after the field changes but before OnBegin, so listeners see the new
                // state before it has started.
                OnCurrentStateChanged();

                if (currentState != null)
                {
                    if (currentState.Layouts != null)
                    {
                        layoutService.AddToPermittedLayouts(currentState.Layouts);
                    }

                    // Runs even when the new state declares no layouts.
                    layoutService.SwitchToHistoricPermittedLayout();

                    // hasPrev and hasNext reflect the state's position in the sequence; for
                    // DefaultState both are false.
                    currentState.OnBegin(CurrentData, hasPrev, hasNext, isUndo);
                }
            }
        }

        private IApplicationState currentState;
        public IApplicationState CurrentState
        {
            get
            {
                return currentState;
            }
        }

        /// <summary>
        /// Taken from the WantsToStart arguments before the sequence starts and passed to each
        /// state's OnBegin; the Finished handler clears it.
        /// </summary>
        private IApplicationData CurrentData { get; set; }

        private IApplicationStateSequence currentSequence;
        public IApplicationStateSequence CurrentSequence
        {
            get
            {
                return currentSequence;
            }
            // When a sequence finishes, the controller has already reported a null state and its
            // index is -1. Assigning null to the controller therefore raises no second Finished,
            // and the null branch below switches to DefaultState.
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

                        // Start throws NotSupportedException for a sequence with no states.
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
            get
            {
                // Read-only wrapper over the live list, so sequences added later show through it.
                return stateSequences.AsReadOnly();
            }
        }

        private void sequenceController_CurrentStateChanged(object sender, CurrentApplicationStateEventArgs e)
        {
            SetCurrentState(e.State, e.HasPrev, e.HasNext, e.IsUndo);
        }

        private void sequenceController_Finished(object sender, EventArgs e)
        {
            // Clearing the sequence switches to DefaultState and raises CurrentSequenceChanged
            // with null before CurrentData is cleared.
            CurrentSequence = null;
            CurrentData = null;
        }

        /// <summary>
        /// Requests are ignored while another sequence runs, so only one is active. CurrentData is
        /// set first because starting the sequence calls OnBegin with it.
        /// </summary>
        private void sequence_WantsToStart(object sender, ApplicationDataEventArgs e)
        {
            if (CurrentSequence == null)
            {
                CurrentData = e.Data;
                CurrentSequence = sender as IApplicationStateSequence;
            }
        }

        /// <summary>
        /// Membership is tested with Contains, so an equal sequence throws ArgumentException.
        /// Otherwise the service subscribes to its start requests and raises StateSequenceAdded.
        /// </summary>
        public void AddStateSequence(IApplicationStateSequence sequence)
        {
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
            if (!stateSequences.Contains(sequence))
            {
                throw new ArgumentException("Given sequence is not in the list!");
            }

            // Only unsubscribes and removes the sequence; if it is the running one, the controller
            // keeps driving it.
            sequence.WantsToStart -= sequence_WantsToStart;

            stateSequences.Remove(sequence);

            OnStateSequenceRemoved(sequence);
        }

        public event EventHandler CurrentStateChanged;

        public event EventHandler<ApplicationSequenceEventArgs> CurrentSequenceChanged;

        public event EventHandler<ApplicationSequenceEventArgs> StateSequenceAdded;

        public event EventHandler<ApplicationSequenceEventArgs> StateSequenceRemoved;

        public event EventHandler CurrentProjectWillBeSaved;

        public event EventHandler CurrentProjectHasBeenSaved;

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
#endregion Application States and Sequences

        /// <summary>
        /// Returns 0 when no project is open; otherwise it returns the project's own figure.
        /// </summary>
        public long GetAvailableDiskSpace()
        {
            long available = 0;

            PerseusProject project = projectService.CurrentProject;

            if (project != null)
            {
                available = project.GetAvailableDiskSpace();
            }

            return available;
        }

        /// <summary>
        /// Uses the configuration service resolved in Initialize.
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

    /// <summary>
    /// Walks one sequence's states by index, listening only to the active state's Next, Prev and
    /// Cancel events. Index -1 means no active state. Moving past either end, or cancelling, ends
    /// at -1 and raises Finished.
    /// </summary>
    internal class ApplicationStateSequenceController
    {
        /// <summary>
        /// Begins at index 0 as a forward step. Sequence must be set before the call.
        /// </summary>
        public void Start()
        {
            if (Sequence.States.Count == 0)
            {
                throw new NotSupportedException("Sequence must contain at least one state!");
            }

            SetCurrentState(0, false);
        }

        private IApplicationStateSequence sequence;
        public IApplicationStateSequence Sequence
        {
            get
            {
                return sequence;
            }
            // Replacing the sequence while a state is active first ends that state as an undo and
            // raises Finished, so a switch is reported like a cancel.
            set
            {
                if (sequence != value)
                {
                    if (currentStateIndex >= 0)
                    {
                        SetCurrentState(-1, true);
                        OnFinished();
                    }

                    sequence = value;
                }
            }
        }

        /// <summary>
        /// Moves the event subscriptions from the old state to the new one, so only the active
        /// state can advance the sequence. Example: with three states, index 0 reports hasPrev
        /// false and hasNext true, and index 2 reports hasPrev true and hasNext false.
        /// </summary>
        private void SetCurrentState(int index, bool isUndo)
        {
            if (currentState != null)
            {
                // Detaching before attaching keeps each state subscribed at most once.
                currentState.Next -= currentState_Next;
                currentState.Prev -= currentState_Prev;
                currentState.Cancel -= currentState_Cancel;
            }

            if (index >= 0)
            {
                currentStateIndex = index;
                currentState = Sequence.States[index];

                currentState.Next += currentState_Next;
                currentState.Prev += currentState_Prev;
                currentState.Cancel += currentState_Cancel;

                OnCurrentStateChanged(currentState, currentStateIndex > 0, currentStateIndex < Sequence.States.Count - 1, isUndo);
            }
            else
            {
                currentStateIndex = -1;
                currentState = null;

                OnCurrentStateChanged(null, false, false, isUndo);
            }
        }

        private IApplicationState currentState;
        public IApplicationState CurrentState
        {
            get
            {
                return currentState;
            }
        }

        private int currentStateIndex = -1;
        public int CurrentStateIndex
        {
            get
            {
                return currentStateIndex;
            }
        }

        /// <summary>
        /// Next on the last state (index Count-1) ends the sequence as a forward step: the state
        /// becomes null with isUndo false, then Finished is raised.
        /// </summary>
        private void currentState_Next(object sender, EventArgs e)
        {
            if (CurrentStateIndex >= Sequence.States.Count - 1)
            {
                SetCurrentState(-1, false);
                OnFinished();
            }
            else
            {
                SetCurrentState(CurrentStateIndex + 1, false);
            }
        }

        /// <summary>
        /// Prev on the first state leaves the sequence backwards, reported as an undo like Cancel.
        /// </summary>
        private void currentState_Prev(object sender, EventArgs e)
        {
            if (CurrentStateIndex == 0)
            {
                SetCurrentState(-1, true);
                OnFinished();
            }
            else
            {
                SetCurrentState(CurrentStateIndex - 1, true);
            }
        }

        /// <summary>
        /// Cancel ends from any position as an undo, so the active state's OnFinish receives isUndo
        /// true.
        /// </summary>
        private void currentState_Cancel(object sender, EventArgs e)
        {
            SetCurrentState(-1, true);
            OnFinished();
        }

        public event EventHandler<CurrentApplicationStateEventArgs> CurrentStateChanged;

        public event EventHandler Finished;

        private void OnCurrentStateChanged(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            CurrentStateChanged?.Invoke(this, new CurrentApplicationStateEventArgs(state, hasPrev, hasNext, isUndo));
        }

        protected void OnFinished()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Carries a controller step to ApplicationService: the new state (null when the sequence
    /// ends), whether neighbouring states exist, and whether the step went backwards or was a
    /// cancel.
    /// </summary>
    public class CurrentApplicationStateEventArgs : EventArgs
    {
        public CurrentApplicationStateEventArgs(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            State = state;
            HasPrev = hasPrev;
            HasNext = hasNext;
            IsUndo = isUndo;
        }

        public IApplicationState State { get; private set; }

        public bool HasPrev { get; private set; }

        public bool HasNext { get; private set; }

        public bool IsUndo { get; private set; }
    }
}
