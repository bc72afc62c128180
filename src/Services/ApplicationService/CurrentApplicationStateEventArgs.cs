/*
 * Carries the state the controller moved to, or null when the sequence ended. It also carries
 * flags for whether earlier and later states exist, and whether the move was backwards or a
 * cancel.
 */
using System;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Services.ApplicationService
{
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
