/*
 * Steps through the states of one IApplicationStateSequence and reports each move through
 * CurrentStateChanged. Only the active state's Next, Prev and Cancel events are subscribed. Next
 * advances and Prev goes back. Stepping past either end, or cancelling, clears the state and
 * raises Finished. Sequence must be assigned before Start.
 */
using System;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Services.ApplicationService
{
    internal class ApplicationStateSequenceController
    {
        public event EventHandler<CurrentApplicationStateEventArgs> CurrentStateChanged;

        public event EventHandler Finished;

        private IApplicationStateSequence sequence;

        private IApplicationState currentState;

        /// <summary>
        /// A value of -1 means no state is active; otherwise it indexes Sequence.States.
        /// </summary>
        private int currentStateIndex = -1;

        /// <summary>
        /// Start always begins at the first state, and that move is not flagged as undo.
        /// </summary>
        public void Start()
        {
            if (Sequence.States.Count == 0)
            {
                throw new NotSupportedException("Sequence must contain at least one state!");
            }

            SetCurrentState(0, false);
        }

        public IApplicationStateSequence Sequence
        {
            get { return sequence; }
            set
            {
                if (sequence != value)
                {
                    // Replacing the sequence while a state is active first clears that state as an
                    // undo and raises Finished.
                    if (CurrentStateIndex >= 0)
                    {
                        SetCurrentState(-1, true);
                        OnFinished();
                    }

                    sequence = value;
                }
            }
        }

        private void SetCurrentState(int index, bool isUndo)
        {
            // Handlers are detached from the outgoing state so that only the active state can move
            // the controller.
            if (currentState != null)
            {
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

                // With three states, index 0 reports hasPrev false and hasNext true, index 1
                // reports both true, and index 2 reports hasPrev true and hasNext false.
                OnCurrentStateChanged(currentState, currentStateIndex > 0, currentStateIndex < Sequence.States.Count-1, isUndo);
            }
            else
            {
                currentStateIndex = -1;
                currentState = null;

                OnCurrentStateChanged(null, false, false, isUndo);
            }
        }

        public IApplicationState CurrentState => currentState;

        public int CurrentStateIndex => currentStateIndex;

        private void currentState_Next(object sender, EventArgs e)
        {
            // Next on the last state finishes the sequence. The state is cleared before Finished,
            // so listeners see no active state.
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

        private void currentState_Prev(object sender, EventArgs e)
        {
            // Prev on the first state leaves the sequence the same way Cancel does, with isUndo
            // true.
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

        private void currentState_Cancel(object sender, EventArgs e)
        {
            SetCurrentState(-1, true);

            OnFinished();
        }

        #region Helper methods

        private void OnCurrentStateChanged(IApplicationState state, bool hasPrev, bool hasNext, bool isUndo)
        {
            if (CurrentStateChanged != null)
            {
                CurrentStateChanged(this, new CurrentApplicationStateEventArgs(state, hasPrev, hasNext, isUndo));
            }
        }

        protected void OnFinished()
        {
            if (Finished != null)
            {
                Finished(this, EventArgs.Empty);
            }
        }

        #endregion Helper methods
    }
}
