/*
 * Runs a callback with a request id when disposed, so the end of a using block can notify whoever
 * handed out that id.
 */
using System;

namespace Maps.Plugins.Services
{
    public sealed class DisposableLock : IDisposable
    {
        #region Private Fields

        private bool disposed;
        private readonly Action<Guid> callBack;
        private readonly Guid requestId;

        #endregion Private Fields

        public DisposableLock(Guid requestId, Action<Guid> callBack = null)
        {
            this.callBack = callBack;
            this.requestId = requestId;
        }

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Public Methods

        #region Private Methods

        private void Dispose(bool disposing)
        {
            // The flag makes the callback fire at most once, however often Dispose is called; a
            // null callback just sets the flag.
            if (disposing && !disposed)
            {
                callBack?.Invoke(requestId);
                disposed = true;
            }
        }

        #endregion Private Methods
    }
}
