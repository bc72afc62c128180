using System;
using System.Threading.Tasks;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// One awaitable request to the core (the host's viewer) at a time: CoreRequest asks the core and
    /// waits, the core answers through SetResponseFromCore, or NotifyCoreActionCancelled ends the wait
    /// with the cancelled result. A new request ends a pending one as cancelled.
    /// </summary>
    public class ViewerInteractionHandler<TResult, TParam>
    {
        private readonly Action<TParam> requestAction;
        private readonly Func<TResult> cancelledResult;
        private readonly object sync = new object();
        private TaskCompletionSource<TResult> pending;

        public event EventHandler WaitingOnCoreRequestToComplete;

        public ViewerInteractionHandler(Action<TParam> requestAction, Func<TResult> cancelledResult)
        {
            this.requestAction = requestAction;
            this.cancelledResult = cancelledResult;
        }

        public Task<TResult> CoreRequest(TParam parameter)
        {
            var request = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<TResult> previous;
            lock (sync)
            {
                previous = pending;
                pending = request;
            }
            previous?.TrySetResult(cancelledResult());

            requestAction(parameter);
            WaitingOnCoreRequestToComplete?.Invoke(this, EventArgs.Empty);
            return request.Task;
        }

        /// <summary>Ends the pending request with the core's answer; with none pending the answer is dropped.</summary>
        public void SetResponseFromCore(TResult result)
        {
            Take()?.TrySetResult(result);
        }

        public void NotifyCoreActionCancelled()
        {
            Take()?.TrySetResult(cancelledResult());
        }

        private TaskCompletionSource<TResult> Take()
        {
            lock (sync)
            {
                var request = pending;
                pending = null;
                return request;
            }
        }
    }
}
