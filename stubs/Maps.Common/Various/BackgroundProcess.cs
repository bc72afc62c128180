// Stand-in for the Maps common library's background process (Maps.Common.Various): Run does the work
// on a worker thread and raises Finished when it is done, with the error if it failed.
using System;
using System.Threading.Tasks;

namespace Maps.Common.Various
{
    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        public BackgroundProcessFinishedEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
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
                Finished?.Invoke(this, new BackgroundProcessFinishedEventArgs(error));
            });
        }

        protected abstract void DoWork();

        public virtual void Dispose()
        {
        }
    }
}
