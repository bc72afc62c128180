using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Views.Interfaces;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public class ViewerSuspendService : IViewerSuspendService
    {
        /// <summary>
        /// Resolved on every access rather than cached, so a logging service registered later is
        /// still picked up.
        /// </summary>
        private static ILoggingService loggingService => MapsServices.GetService<ILoggingService>();
        /// <summary>
        /// Suspend requests that are still active, keyed by lock id, with the name of the action
        /// that asked for each one. Drawing resumes only when the dictionary is empty.
        /// </summary>
        private readonly Dictionary<Guid, string> suspendRequests = new Dictionary<Guid, string>();
        private IViewer viewer;

        /// <summary>
        /// Sets the viewer to be suspended
        /// </summary>
        public void SetViewer(IViewer newViewer)
        {
            viewer = newViewer;
        }

        /// <summary>
        /// Allows suspend of viewer drawing. Returns an IDisposable object that
        /// allows the viewer drawing to resume when the object is disposed.
        /// </summary>
        public IDisposable SuspendDrawing(string actionRequestingLock)
        {
            // Callers must handle null; with no viewer set there is nothing to suspend and no lock
            // is returned.
            if (viewer == null) return null;

            lock (suspendRequests)
            {
                var lockId = Guid.NewGuid();
                var disposableLock = new DisposableLock(lockId, ResumeDrawing);
                suspendRequests.Add(lockId, actionRequestingLock);
                loggingService?.LogTrace($"Request to suspend viewer drawing during '{actionRequestingLock}'");
                // The viewer is told to suspend on every request, including nested ones; resuming
                // happens only once, when the last lock is released.
                viewer.SuspendDrawing();
                return disposableLock;
            }
        }

        /// <summary>
        /// Removes a specific lock request and resumes drawing if the suspend list is
        /// empty.
        /// </summary>
        private void ResumeDrawing(Guid suspendLockId)
        {
            lock (suspendRequests)
            {
                // Makes disposal idempotent: an id that is unknown or already released is ignored,
                // so disposing the same lock twice does not resume drawing early.
                if (suspendRequests.ContainsKey(suspendLockId))
                {
                    if (MapsServices.GetService<ILoggingService>() != null)
                    {
                        loggingService.LogTrace($"Request to resume viewer drawing from '{suspendRequests[suspendLockId]}'");
                    }

                    suspendRequests.Remove(suspendLockId);
                    // The viewer resumes against the current viewer field. If SetViewer changed
                    // the viewer while locks were held, the new viewer is the one resumed.
                    if (suspendRequests.Count == 0) viewer.ResumeDrawing();
                }
            }
        }
    }
}
