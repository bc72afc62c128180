/*
 * Collects controls and actions contributed by plugins and serves them back, filtered by interface
 * type. AddControl and AddAction fill two lists in insertion order. The explicit
 * IUIPluginContainer methods return new lists of the entries that implement T. GetStepControls
 * pairs a workflow's steps with the registered step-container controls.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Maps.Plugins.Services
{
    public class UIPopulationService : IUIPopulationService, IUIPluginContainer
    {
        readonly List<IControl> controls = new List<IControl>();
        readonly List<IAction> actions = new List<IAction>();

        public void Initialize()
        {

        }

        public void AddControl(IControl control)
        {
            if (control.Control.DataContext == null)
            {
                control.Control.DataContext = null;
            }

            // Controls are not deduplicated, so a control added twice is returned twice by the
            // queries below.
            controls.Add(control);
        }

        public void AddAction(IAction action)
        {
            // Actions are deduplicated with Contains, which uses Equals, so re-adding an equal
            // action has no effect.
            if (!actions.Contains(action))
            {
                actions.Add(action);
            }
        }

        IList<T> IUIPluginContainer.GetControlInterfaces<T>()
        {
            List<T> result = new List<T>();
            foreach (var control in controls)
            {
                // Matching keeps insertion order, and no match gives an empty list, never null.
                if (control is T)
                {
                    result.Add((T)control);
                }
            }
            return result;
        }

        IList<Control> IUIPluginContainer.GetControls<T>()
        {
            List<Control> result = new List<Control>();
            foreach (var control in controls)
            {
                if (control is T)
                {
                    // The list holds each matching entry's WPF Control, not the IControl wrapper.
                    result.Add(control.Control);
                }
            }
            return result;
        }

        IList<T> IUIPluginContainer.GetActions<T>()
        {
            List<T> result = new List<T>();
            foreach (var action in actions)
            {
                if (action is T)
                {
                    result.Add((T)action);
                }
            }
            return result;
        }

        public IList<Control> GetStepControls(IWorkflow workflow)
        {
            // The Join keeps the order of workflow.Steps and matches containers whose Step equals
            // each step. A step with no container is left out, and a step with two containers
            // yields two controls.
            return workflow
                .Steps
                .Join(
                    controls.OfType<IWorkflowStepControlContainer>(),
                    workflowStep => workflowStep,
                    container => container.Step,
                    (workflowStep, container) => container.Control)
                .ToList();
        }
    }
}
