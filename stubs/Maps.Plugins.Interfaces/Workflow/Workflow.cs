// Stand-in for the plug-in SDK's workflow contracts (Maps.Plugins.Interfaces.Workflow): the workflows
// that plug-ins add to the workflow service, and the service with its panel requests
// (Maps.Plugins.Interfaces.Services).
using System;
using System.Collections.Generic;
using System.Windows;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflowStep
    {
    }

    public enum WorkflowStepDirection { None }

    public class StepChangedEventArgs : EventArgs
    {
        public StepChangedEventArgs(WorkflowStepDirection direction) { Direction = direction; }

        public WorkflowStepDirection Direction { get; }
    }

    public interface IWorkflow
    {
        Guid Id { get; }
        Guid PluginGuid { get; }
        IEnumerable<IWorkflowStep> Steps { get; }
        string NameUid { get; }
        bool CanStartWorkflow { get; }
        string CantStartWorkflowReason { get; }
        void StartWorkflow();
        void EndWorkflow(bool interupt);
        event EventHandler WorkflowFinished;
    }

    /// <summary>Startable, but left out of the workflows the service lists.</summary>
    public interface IWorkflowPrivate : IWorkflow
    {
    }

    /// <summary>A workflow that shows its steps as steppers.</summary>
    public interface IWorkflowArrowed : IWorkflow
    {
        bool StepsExpanded { get; set; }
    }

    public interface IGlobalAlignmentWorkflow : IWorkflow
    {
    }

    public interface IHolderAlignmentWorkflow : IWorkflow
    {
    }

    public interface ITileSelectionWorkflow : IWorkflow
    {
    }

    public interface IHolderInitializationWorkflow : IWorkflow
    {
        bool ContinueWithQuickHolderAlignment { get; set; }
        bool ContinueWithHolderAlignment { get; set; }
    }

    public interface ILayerAlignmentWorkflow : IWorkflow
    {
        void StartWorkflow(List<Guid> layerGuids, bool fromMontaging, List<KeyValuePair<Point, Point>> points, int numPoints);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public enum RequestedWorkflowPanelSize { Default }

    public enum RequestedWorkflowStepperSize { Default, Compress, Expand }

    public enum RequestedPanel { Workflow }

    public class ChangeWorkflowPanelSizeEventArgs : EventArgs
    {
        public ChangeWorkflowPanelSizeEventArgs(RequestedWorkflowPanelSize panelSize) { PanelSize = panelSize; }

        public RequestedWorkflowPanelSize PanelSize { get; }
    }

    public class ChangeSteppersSizeEventArgs : EventArgs
    {
        public ChangeSteppersSizeEventArgs(RequestedWorkflowStepperSize stepperSize) { StepperSize = stepperSize; }

        public RequestedWorkflowStepperSize StepperSize { get; }
    }

    public class ChangePanelVisibilityEventArgs : EventArgs
    {
        public ChangePanelVisibilityEventArgs(RequestedPanel panel, bool visible)
        {
            Panel = panel;
            Visible = visible;
        }

        public RequestedPanel Panel { get; }
        public bool Visible { get; }
    }

    public interface IWorkflowService
    {
        IWorkflow CurrentWorkflow { get; }
        bool WorkflowInProgress { get; }
        bool CanStartWorkflow { get; }
        event EventHandler WorkflowStarted;
        event EventHandler WorkflowEnded;
        event EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested;
        event EventHandler<ChangePanelVisibilityEventArgs> ChangePanelVisibilityRequested;
        event EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested;
        bool DetermineCanStartWorkflow<T>(Guid pluginGuid, out string reasonWhyNot) where T : class, IWorkflow;
        void StartWorkflow(IWorkflow workflow);
        void StartGlobalAlignment();
        void StartHolderAlignment();
        ITileSelectionWorkflow StartTileSelectionWorkflow();
        IHolderInitializationWorkflow StartHolderInitializationWorkflow(bool continueWithQuickHolderAlignment = false, bool continueWithHolderAlignment = false);
        void StartLayerAlignment(List<Guid> layerGuids, List<KeyValuePair<Point, Point>> points, int numPoints, Guid pluginGuid, bool fromMontaging);
        void EndWorkflow(bool interupt);
        void ChangePanelSize(RequestedWorkflowPanelSize panelSize);
        void ChangeSteppersSize(RequestedWorkflowStepperSize stepperSize);
        void ChangePanelVisibility(RequestedPanel panel, bool visible);
        void AddWorkflow(IWorkflow workflow);
        IList<IWorkflow> GetWorkflows();
        IWorkflow GetWorkflow(Type workflowType);
        void ExpandSteppers();
    }
}
