// Stand-in for the Maps common library's background process (Maps.Common.Various): Run does the work
// on a worker thread and raises Finished when it is done, with the error if it failed. The work may
// report its progress, and a cancel asked for before it ends marks the run cancelled.
using System;
using System.Threading.Tasks;

namespace Maps.Common.Various
{
    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        public BackgroundProcessFinishedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public abstract class BackgroundProcess : IDisposable
    {
        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;

        public void Run()
        {
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    DoWork();
                }
                catch (Exception e)
                {
                    error = e;
                }
                Exception = error;
                Cancelled = CancellationPending;
                Finished?.Invoke(this, new BackgroundProcessFinishedEventArgs(error));
            });
        }

        protected abstract void DoWork();

        public virtual void Dispose()
        {
        }

        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;

        /// <summary>True when the last run ended after a cancel was asked for.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>The error the last run failed with, or null.</summary>
        public Exception Exception { get; private set; }

        /// <summary>Asks the work to stop; it sees CancellationPending.</summary>
        public void Cancel() => CancellationPending = true;

        protected bool CancellationPending { get; private set; }

        protected void ReportProgress(float progressPercentage) =>
            ProgressChanged?.Invoke(this, new BackgroundProcessProgressChangedEventArgs(progressPercentage));
    }

    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        public BackgroundProcessProgressChangedEventArgs(float progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        /// <summary>0 to 100.</summary>
        public float ProgressPercentage { get; }
    }
}
