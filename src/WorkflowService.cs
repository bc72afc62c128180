/*
 * Keeps a registry of workflows keyed by Id and tracks the one workflow that is currently running,
 * with an EmptyWorkflow object in its place when idle. The Start methods look up a registered
 * workflow by interface type and plugin Guid and make it current through SetWorkflowAndTrigger,
 * which refuses while another workflow is in progress. That call also subscribes to the workflow's
 * WorkflowFinished, so a finishing workflow is ended through EndWorkflow. EndWorkflow
 * unsubscribes, restores a placeholder, raises WorkflowEnded and requests default panel and
 * stepper sizes. The panel-size, visibility and stepper methods only forward requests as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// This is the workflow service
    /// </summary>
    public class WorkflowService : NotifyPropertyChanged, IWorkflowService
    {
        /// <summary>
        /// Registered workflows keyed by their Id; AddWorkflow keeps every key non-empty and
        /// unique.
        /// </summary>
        private readonly Dictionary<Guid, IWorkflow> workflowsEntries;
        private IWorkflow currentWorkflow;

        public IWorkflow CurrentWorkflow
        {
            get
            {
                return currentWorkflow;
            }

            set
            {
                // The two derived flags are also announced, because both are computed from the
                // current workflow and bound views would otherwise keep stale values.
                if (currentWorkflow != value)
                {
                    currentWorkflow = value;
                    OnPropertyChanged(nameof(CurrentWorkflow));
                    OnPropertyChanged(nameof(WorkflowInProgress));
                    OnPropertyChanged(nameof(CanStartWorkflow));
                }
            }
        }

        /// <summary>
        /// Being in progress needs both a current workflow and a non-empty Id, so a workflow object
        /// whose Id is Guid.Empty counts as idle.
        /// </summary>
        public bool WorkflowInProgress
        {
            get
            {
                // return true if there IS a workflow and the ID is not empty
                return CurrentWorkflow != null && CurrentWorkflow.Id != Guid.Empty;
            }
        }

        public bool CanStartWorkflow
        {
            get
            {
                return WorkflowInProgress == false;
            }
        }

        public event EventHandler WorkflowStarted;

        public event EventHandler WorkflowEnded;

        public event EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested;

        public event EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested;

        public event EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested;

        public WorkflowService()
        {
            workflowsEntries = new Dictionary<Guid, IWorkflow>();
            CurrentWorkflow = new EmptyWorkflow();
        }

        /// <summary>
        /// Uses the first registered workflow that is a T with this plugin Guid. reasonWhyNot is a
        /// fixed text when none matches, null when the workflow can start, and otherwise the
        /// workflow's own CantStartWorkflowReason. Unlike GetWorkflow&lt;T&gt;, a missing workflow
        /// gives false rather than an exception.
        /// </summary>
        public bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reasonWhyNot) where T :
            class, IWorkflow
        {
            var wf = workflowsEntries.Values.FirstOrDefault(w => w is T && w.PluginGuid == pluginGuid);

            if (wf == null)
            {
                Log.Info($"Workflow {typeof(T)} (PluginGuid = {pluginGuid}) requested but not found.");
                reasonWhyNot = "Workflow not found";
                return false;
            }
            else
            {
                reasonWhyNot = wf.CanStartWorkflow ? null : wf.CantStartWorkflowReason;
                return wf.CanStartWorkflow;
            }
        }

        /// <summary>
        /// The workflow need not be registered through AddWorkflow. It is made current and
        /// subscribed before its StartWorkflow runs, so a workflow that finishes during that call
        /// is still ended through OnWorkflowFinished.
        /// </summary>
        public void StartWorkflow(IWorkflow workflow)
        {
            SetWorkflowAndTrigger(workflow);
            CurrentWorkflow.StartWorkflow();
        }

        public void StartGlobalAlignment()
        {
            // Built-in workflows are looked up with Guid.Empty as the plugin Guid, and GetWorkflow
            // throws if none of this type is registered that way.
            var workflow = GetWorkflow<IGlobalAlignmentWorkflow>(Guid.Empty);
            SetWorkflowAndTrigger(workflow);
            workflow.StartWorkflow();
        }

        public void StartHolderAlignment()
        {
            var workflow = GetWorkflow<IHolderAlignmentWorkflow>(Guid.Empty);
            SetWorkflowAndTrigger(workflow);
            workflow.StartWorkflow();
        }

        public ITileSelectionWorkflow StartTileSelectionWorkflow()
        {
            // The workflow becomes current and WorkflowStarted is raised, but its StartWorkflow is
            // not called here; the caller gets the instance.
            var workflow = GetWorkflow<ITileSelectionWorkflow>(Guid.Empty);
            SetWorkflowAndTrigger(workflow);

            return workflow;
        }

        public IHolderInitializationWorkflow StartHolderInitializationWorkflow(
            bool continueWithQuickHolderAlignment = false,
            bool continueWithHolderAlignment = false)
        {
            var workflow = GetWorkflow<IHolderInitializationWorkflow>(Guid.Empty);
            // The flags are written before the workflow becomes current, so WorkflowStarted
            // handlers already see them.
            workflow.ContinueWithQuickHolderAlignment = continueWithQuickHolderAlignment;
            workflow.ContinueWithHolderAlignment = continueWithHolderAlignment;
            SetWorkflowAndTrigger(workflow);

            return workflow;
        }

        public void StartLayerAlignment(List<Guid> layerGuids, List<KeyValuePair<System.Windows.Point, System.Windows.Point>> points, int numPoints, Guid pluginGuid, bool justFineAlignment)
        {
            // Unlike the other Start methods, this one uses the caller's plugin Guid for the
            // lookup.
            var workflow = GetWorkflow<ILayerAlignmentWorkflow>(pluginGuid);
            SetWorkflowAndTrigger(workflow);
            workflow.StartWorkflow(layerGuids, justFineAlignment, points, numPoints);
        }

        /// <summary>
        /// Returns the first entry that is a T and has exactly this plugin Guid, and throws when no
        /// entry matches.
        /// </summary>
        private T GetWorkflow<T>(Guid pluginGuid) where T : class
        {
            foreach (IWorkflow workflow in workflowsEntries.Values)
            {
                if (workflow is T && pluginGuid == workflow.PluginGuid)
                {
                    return workflow as T;
                }
            }

            throw new Exception("Missing workflow of type " + typeof(T).Name + " from ui container. Cannot start workflow.");
        }

        /// <summary>
        /// Throws InvalidOperationException when idle. Otherwise the steps run in this order: the
        /// workflow ends with the given flag, its finish handler is removed, a new placeholder
        /// replaces it (raising the property notifications), WorkflowEnded is raised, and panel and
        /// stepper sizes go back to Default.
        /// </summary>
        public void EndWorkflow(bool interupt)
        {
            if (WorkflowInProgress)
            {
                CurrentWorkflow.EndWorkflow(interupt);
                CurrentWorkflow.WorkflowFinished -= OnWorkflowFinished;
                CurrentWorkflow = new EmptyWorkflow();
                OnWorkflowEnded();
                ChangePanelSize(RequestedWorkflowPanelSize.Default);
                ChangeSteppersSize(RequestedWorkflowStepperSize.Default);
            }
            else
            {
                throw new InvalidOperationException("There is no workflow currently in progress. Cannot end workflow.");
            }
        }

        /// <summary>
        /// Every Start method passes through here, so at most one workflow runs at a time. The
        /// order is: become current, subscribe to WorkflowFinished, then announce WorkflowStarted.
        /// </summary>
        private void SetWorkflowAndTrigger(IWorkflow workflow)
        {
            if (WorkflowInProgress)
            {
                throw new Exception("Unable to start workflow. A Workflow is already in progress.");
            }

            CurrentWorkflow = workflow;
            CurrentWorkflow.WorkflowFinished += OnWorkflowFinished;
            OnWorkflowStarted();
        }

        private void OnWorkflowFinished(object sender, EventArgs args)
        {
            EndWorkflow(false);
        }

        private void OnWorkflowStarted()
        {
            WorkflowStarted?.Invoke(this, EventArgs.Empty);
        }

        private void OnWorkflowEnded()
        {
            WorkflowEnded?.Invoke(this, EventArgs.Empty);
        }

        public void ChangePanelSize(RequestedWorkflowPanelSize panelSize)
        {
            OnChangePanelSizeRequested(panelSize);
        }

        public void ChangeSteppersSize(RequestedWorkflowStepperSize stepperSize)
        {
            OnChangeSteppersSizeRequested(stepperSize);
        }

        public void ChangePanelVisibility(RequestedPanel panel, bool visible)
        {
            OnChangePanelVisibilityRequested(panel, visible);
        }

        private void OnChangePanelSizeRequested(RequestedWorkflowPanelSize panelSize)
        {
            ChangePanelSizeRequested?.Invoke(this, new ChangeWorkflowPanelSizeEventArgs(panelSize));
        }

        private void OnChangePanelVisibilityRequested(RequestedPanel panel, bool visible)
        {
            ChangePanelVisibilityRequested?.Invoke(this, new ChangePanelVisibilityEventArgs(panel, visible));
        }

        private void OnChangeSteppersSizeRequested(RequestedWorkflowStepperSize stepperSize)
        {
            ChangeSteppersSizeRequested?.Invoke(this, new ChangeSteppersSizeEventArgs(stepperSize));
        }

        /// <summary>
        /// Null, a Guid.Empty Id and an already registered Id each throw, and nothing is added in
        /// those cases.
        /// </summary>
        public void AddWorkflow(IWorkflow workflow)
        {
            if (workflow == null || workflow.Id == Guid.Empty)
            {
                throw new Exception("Empty workflow cannot be added in the workflow service.");
            }

            if (workflowsEntries.ContainsKey(workflow.Id))
            {
                throw new Exception(workflow.NameUid + " is already defined in the workflow service.");
            }

            workflowsEntries.Add(workflow.Id, workflow);
        }

        public IList<IWorkflow> GetWorkflows()
        {
            // Workflows that implement IWorkflowPrivate are left out of the returned new list.
            return workflowsEntries.Values.Where(wf => !(wf is IWorkflowPrivate)).ToList();
        }

        public IWorkflow GetWorkflow(Type workflowType)
        {
            // Matches the exact runtime type only, so an interface or base type finds nothing and
            // the result is null.
            return workflowsEntries.Values.FirstOrDefault(wf => wf.GetType() == workflowType);
        }

        /// <summary>
        /// Does nothing when idle or when the current workflow isn't IWorkflowArrowed. Otherwise it
        /// flips StepsExpanded and requests the matching size: false becomes true and Expand is
        /// requested, while true becomes false and Compress is requested.
        /// </summary>
        public void ExpandSteppers()
        {
            if (!WorkflowInProgress || !(CurrentWorkflow is IWorkflowArrowed))
            {
                return;
            }

            var arrowedWorkflow = CurrentWorkflow as IWorkflowArrowed;
            arrowedWorkflow.StepsExpanded = !arrowedWorkflow.StepsExpanded;
            ChangeSteppersSize(arrowedWorkflow.StepsExpanded ? RequestedWorkflowStepperSize.Expand : RequestedWorkflowStepperSize.Compress);
        }
    }
}
