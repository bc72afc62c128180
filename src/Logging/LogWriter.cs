/*
 * Writes messages through a circular file writer, splitting each message into chunks of at most
 * 16000 characters. The constructor stores the name and size, then calls the virtual Initialize. A
 * derived override therefore runs before the derived constructor body. Write and DisposeWriter
 * share WriterLock. After disposal the writer is null and writes are dropped.
 */
using Rendario.Infra.LogWriter;
using Maps.Plugins.Interfaces.DataStructures.Logging;
using Maps.Plugins.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Maps.Plugins.Services.Logging
{
    public class LogWriter : ILogWriter, IDisposable
    {
        public const int MessageLengthLimit = 16000;
        protected CircularFileLogWriter Writer;
        protected uint Size { get; }
        protected bool IsDisposed;
        public string FileName { get; set; } = string.Empty;
        protected readonly object WriterLock = new object();

        protected LogWriter(string fileName, uint size)
        {
            this.FileName = fileName;
            this.Size = size;
            Initialize();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Set first, so any later Initialize call throws ObjectDisposedException.
            IsDisposed = true;
            if (disposing)
            {
                DisposeWriter();
                FileName = null;

            }
        }

        protected void DisposeWriter()
        {
            lock (WriterLock)
            {
                if (Writer != null)
                {
                    Writer.Dispose();
                    Writer = null;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void Write(string message, string originator, Severity severity, Category category)
        {
            // The warning itself is short, so this recursive call does not split again. It is
            // written before the chunks of the long message.
            if (message.Length > MessageLengthLimit)
            {
                Write($"Following message exceeded the length limit ({message.Length} -> {MessageLengthLimit})! Will be split over next log entries.",
                    Maps.Common.Services.Logging.Originator.Logging.ToString(),
                    Severity.Warning,
                    Category.Application);
            }
            lock (WriterLock)
            {
                // Example: 40000 characters go out as 16000, 16000 and 8000. An empty message
                // yields no chunk and writes nothing.
                foreach (string chunk in SplitByLength(message, MessageLengthLimit))
                {
                    Writer?.Report(severity, category, originator, chunk);
                }
            }
        }

        public IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            for (int index = 0; index < str.Length; index += maxLength)
            {
                yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
            }
        }

        /// <summary>
        /// Opens the writer at Size. Derived classes override this to choose the capacity another
        /// way.
        /// </summary>
        protected virtual void Initialize()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException("LogWriter");
            }
            Writer = new CircularFileLogWriter(FileName, Size);
        }
    }
}
