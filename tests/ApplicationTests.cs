/*
 * Tests the workflow service that a fresh host starts: registering workflows, starting and ending
 * them, and starting layer alignment for one plug-in, along with the panel and stepper size
 * requests that follow. PluginWorkflow is a recording fake. It counts starts, keeps the interrupt
 * and montaging flags it is given, and raises WorkflowFinished from Finish, so the service's
 * reaction to a workflow that ends by itself can be checked. Each test subscribes to the service's
 * events before acting, because the expected event lists depend on order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Xunit;

namespace Maps.Plugins.Services.Tests
{
    public class ApplicationTests
    {
        /// <summary>A plug-in's workflow, which records what the workflow service does with it.</summary>
        private class PluginWorkflow : ILayerAlignmentWorkflow, IWorkflowArrowed
        {
            /// <summary>
            /// A new Guid for each instance, so two fakes of the same type are still distinct
            /// workflows to the registry.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public Guid PluginGuid { get; set; }
            public IEnumerable<IWorkflowStep> Steps => new IWorkflowStep[0];
            public string NameUid => "Plug-in workflow";
            /// <summary>
            /// Settable so a test can make DetermineCanStartWorkflow fail; the reason it then
            /// reports is CantStartWorkflowReason, "busy".
            /// </summary>
            public bool CanStartWorkflow { get; set; } = true;
            public string CantStartWorkflowReason => "busy";
            public bool StepsExpanded { get; set; }
            public int Starts { get; private set; }
            public bool? Interrupted { get; private set; }
            public bool? FromMontaging { get; private set; }

            public void StartWorkflow() => Starts++;

            /// <summary>
            /// This overload is the one StartLayerAlignment reaches. It keeps only fromMontaging
            /// and ignores the layer list, the points and their count.
            /// </summary>
            public void StartWorkflow(List<Guid> layerGuids, bool fromMontaging, List<KeyValuePair<Point, Point>> points, int numPoints)
            {
                Starts++;
                FromMontaging = fromMontaging;
            }

            public void EndWorkflow(bool interupt) => Interrupted = interupt;

            public event EventHandler WorkflowFinished;

            /// <summary>
            /// Raises the event only while something is subscribed; the service subscribes when it
            /// starts the workflow.
            /// </summary>
            public void Finish() => WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the marker interface is added. The registry test expects GetWorkflows to leave this
        /// type out, while GetWorkflow by type still finds it.
        /// </summary>
        private class PrivateWorkflow : PluginWorkflow, IWorkflowPrivate
        {
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own started host, and
        /// workflows added in one test do not reach the next.
        /// </summary>
        private readonly IWorkflowService workflows = Host.Start().GetService<IWorkflowService>();
        /// <summary>
        /// The plug-in that DetermineCanStartWorkflow and StartLayerAlignment are asked about; only
        /// workflows whose PluginGuid equals it should be used.
        /// </summary>
        private readonly Guid plugin = Guid.NewGuid();

        [Fact]
        public void Workflow_PluginWorkflowRunsUntilItFinishes()
        {
            var workflow = new PluginWorkflow { PluginGuid = plugin };
            workflows.AddWorkflow(workflow);
            var events = new List<string>();
            workflows.WorkflowStarted += (s, e) => events.Add("started");
            workflows.WorkflowEnded += (s, e) => events.Add("ended");
            workflows.ChangePanelSizeRequested += (s, e) => events.Add("panel " + e.PanelSize);

            // On success the reason comes back as null, not as an empty string.
            Assert.True(workflows.DetermineCanStartWorkflow<PluginWorkflow>(plugin, out var reason));
            Assert.Null(reason);
            workflows.StartWorkflow(workflow);
            Assert.True(workflows.WorkflowInProgress);
            Assert.Same(workflow, workflows.CurrentWorkflow);
            Assert.Equal(1, workflow.Starts);
            // Assert.Throws matches the exact type, so a second start while one is running must
            // throw System.Exception itself and not a subclass.
            Assert.Throws<Exception>(() => workflows.StartWorkflow(workflow));

            // The workflow ends itself here. The service is expected to end it without interrupt
            // and to put an EmptyWorkflow back as the current one.
            workflow.Finish();
            Assert.False(workflow.Interrupted);
            Assert.IsType<EmptyWorkflow>(workflows.CurrentWorkflow);
            Assert.True(workflows.CanStartWorkflow);
            // Ending comes after starting, and the panel is reset to Default only after the ended
            // event.
            Assert.Equal(new[] { "started", "ended", "panel Default" }, events);
            // The finished workflow is no longer listened to: finishing again ends nothing.
            workflow.Finish();
        }

        [Fact]
        public void Workflow_LayerAlignmentOfThePluginTogglesSteppersAndIsInterrupted()
        {
            // A second plug-in's workflow of the same type, so that StartLayerAlignment must
            // choose by PluginGuid; other.Starts staying 0 proves that it did.
            var other = new PluginWorkflow { PluginGuid = Guid.NewGuid() };
            var mine = new PluginWorkflow { PluginGuid = plugin };
            workflows.AddWorkflow(other);
            workflows.AddWorkflow(mine);
            var sizes = new List<RequestedWorkflowStepperSize>();
            workflows.ChangeSteppersSizeRequested += (s, e) => sizes.Add(e.StepperSize);
            // With no workflow running, the call raises no stepper size request.
            workflows.ExpandSteppers();
            Assert.Empty(sizes);

            // One layer, no point pairs and a point count of 2. Only fromMontaging is checked
            // afterwards.
            workflows.StartLayerAlignment(new List<Guid> { Guid.NewGuid() }, null, 2, plugin, fromMontaging: true);
            Assert.True(mine.FromMontaging);
            Assert.Equal(0, other.Starts);
            // Two calls toggle the steppers: the first requests Expand and the second Compress.
            // Ending the workflow then adds Default, which gives the three-item list checked
            // below.
            workflows.ExpandSteppers();
            workflows.ExpandSteppers();

            workflows.EndWorkflow(true);
            Assert.True(mine.Interrupted);
            Assert.Equal(new List<RequestedWorkflowStepperSize> { RequestedWorkflowStepperSize.Expand, RequestedWorkflowStepperSize.Compress, RequestedWorkflowStepperSize.Default }, sizes);
            // With nothing left running, ending again must throw exactly
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => workflows.EndWorkflow(false));
            Assert.Throws<Exception>(() => workflows.StartGlobalAlignment());
            Assert.False(workflows.WorkflowInProgress);
        }

        [Fact]
        public void Workflow_RegistryRefusesEmptyAndDuplicateWorkflowsAndHidesPrivateOnes()
        {
            var workflow = new PluginWorkflow { PluginGuid = plugin };
            var hidden = new PrivateWorkflow { PluginGuid = Guid.NewGuid() };
            workflows.AddWorkflow(workflow);
            workflows.AddWorkflow(hidden);
            // An EmptyWorkflow is refused, and so is the same instance added a second time.
            Assert.Throws<Exception>(() => workflows.AddWorkflow(new EmptyWorkflow()));
            Assert.Throws<Exception>(() => workflows.AddWorkflow(workflow));

            Assert.Equal(new IWorkflow[] { workflow }, workflows.GetWorkflows());
            Assert.Same(workflow, workflows.GetWorkflow(typeof(PluginWorkflow)));
            Assert.Same(hidden, workflows.GetWorkflow(typeof(PrivateWorkflow)));

            workflow.CanStartWorkflow = false;
            Assert.False(workflows.DetermineCanStartWorkflow<PluginWorkflow>(plugin, out var reason));
            Assert.Equal("busy", reason);
            // A plug-in Guid with no matching workflow fails with the fixed reason "Workflow not
            // found".
            Assert.False(workflows.DetermineCanStartWorkflow<PluginWorkflow>(Guid.NewGuid(), out reason));
            Assert.Equal("Workflow not found", reason);
        }
    }
}
