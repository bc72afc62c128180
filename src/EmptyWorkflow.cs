/*
 * Inert workflow with no steps that can never be started: its ids are empty, its navigation
 * methods do nothing and every availability check returns false.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Services
{
    public class EmptyWorkflow : IWorkflow
    {
        #region IWorkflow Members

        public Guid Id
        {
            get
            {
                return Guid.Empty;
            }
        }

        public Guid PluginGuid
        {
            get
            {
                return Guid.Empty;
            }
        }

        public IEnumerable<IWorkflowStep> Steps
        {
            get
            {
                // Returns a new empty list on every read, so callers cannot add steps to shared
                // state.
                return new List<IWorkflowStep>();
            }
        }

        public string NameUid
        {
            // A fixed name text, while DescriptionUid and the refusal reason are empty strings.
            get { return "None"; }
        }

        public string DescriptionUid
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// The only writable member: a value that is set is kept, but no CurrentStepChanged is
        /// raised.
        /// </summary>
        public IWorkflowStep CurrentStep
        {
            get;
            set;
        }

        public bool CanStartWorkflow
        {
            get
            {
                return false;
            }
        }

        public string CantStartWorkflowReason
        {
            get
            {
                return String.Empty;
            }
        }

        public void MoveNext()
        {
           
        }

        public bool NextStepAvailable()
        {
            return false;
        }

        public void MovePrevious()
        {
            
        }

        public bool PreviousStepAvailable()
        {
            return false;
        }

        public void StartWorkflow()
        {
            
        }

        /// <summary>
        /// Nothing in this class raises these events itself; derived classes can do so through the
        /// protected methods below.
        /// </summary>
        public event EventHandler<StepChangedEventArgs> CurrentStepChanged;

        public event EventHandler WorkflowFinished;

        

        #endregion

        #region Protected Methods

        protected void OnCurrentStepChanged()
        {
            // Always reports direction None, since there is no step order to move along.
            CurrentStepChanged?.Invoke(this, new StepChangedEventArgs(WorkflowStepDirection.None));
        }

        protected void OnWorkflowFinished()
        {
            WorkflowFinished?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region IWorkflow Members


        public void EndWorkflow(bool interupt)
        {
            
        }

        #endregion
    }
}
