/*
 * Reports files created in or deleted from one directory, coping with a directory that does not
 * exist yet and with files still being written. Construction starts a timer that polls until the
 * directory exists and then attaches a FileSystemWatcher. A created file is polled until it can be
 * opened exclusively before FileCreated fires, while FileDeleted fires at once. A watcher error
 * discards the watcher and restarts the directory polling. Events are raised on timer or watcher
 * threads, not on the creating thread.
 */
using Rendario.Applications.Perseus.Base.Types;
using System;
using System.IO;
using System.Timers;

namespace Maps.Plugins.Services
{
    public class FileSystemDirectoryWatcher : Interfaces.Services.IDirectoryWatcher
    {
        public FileSystemDirectoryWatcher(string path)
        {
            DirectoryPath = path;

            InitializeWatcher();
        }

        public string DirectoryPath { get; private set; }
        public event EventHandler<EventArgs<string>> FileCreated;
        public event EventHandler<EventArgs<string>> FileDeleted;

        private FileSystemWatcher fileSysWatcher;

        private void InitializeWatcher()
        {
            // The first check runs after 1 ms and later ones every 500 ms; AutoReset is off, so
            // each tick restarts the timer by hand and ticks never overlap.
            Timer initializeTimer = new Timer(1);
            initializeTimer.AutoReset = false;
            initializeTimer.Elapsed += (obj, args) =>
            {
                if (disposed)
                {
                    // Disposed while waiting for the directory: no watcher is made.
                    initializeTimer?.Dispose();
                    initializeTimer = null;
                }
                else if (Directory.Exists(DirectoryPath))
                {
                    initializeTimer.Dispose();
                    initializeTimer = null;

                    fileSysWatcher = new FileSystemWatcher(DirectoryPath);

                    // Only the bare name from the event is passed on, and full paths are rebuilt
                    // against DirectoryPath.
                    fileSysWatcher.Created += (o, e) => FileSysWatcher_Created(e.Name);
                    fileSysWatcher.Deleted += (o, e) => FileSysWatcher_Removed(e.Name);
                    fileSysWatcher.Error += (o, e) => FileSysWatcher_Error();

                    fileSysWatcher.EnableRaisingEvents = true;
                }
                else
                {
                    if (initializeTimer != null)
                        initializeTimer.Interval = 500;

                    initializeTimer?.Start();
                }
            };

            initializeTimer?.Start();
        }

        private void HandleCreate(string fileName)
        {
            var filePath = System.IO.Path.Combine(DirectoryPath, fileName);

            // Polls the new file after 1 ms and then every second, until it opens or disappears.
            Timer checkTimer = new Timer(1);
            checkTimer.AutoReset = false;

            checkTimer.Elapsed += (o, e) =>
            {
                if (IsFileAvailable(filePath))
                {
                    checkTimer?.Dispose();
                    checkTimer = null;

                    FileCreated?.Invoke(this, new EventArgs<string>(filePath));
                }
                else if (!File.Exists(filePath))
                {
                    // Deleted before it could be opened, or a directory: nothing to wait for.
                    checkTimer?.Dispose();
                    checkTimer = null;
                }
                else
                {
                    if (checkTimer != null)
                        checkTimer.Interval = 1000;

                    checkTimer?.Start();
                }
            };

            checkTimer?.Start();
        }

        private bool IsFileAvailable(string filePath)
        {
            try
            {
                // FileShare.None makes the open fail while any other handle to the file is open,
                // and that failure is treated as unavailable.
                using (FileStream inStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                { };
                return true;
            }
            catch
            {
                // Still being written to
            }

            return false;
        }

        private void FileSysWatcher_Created(string fileName)
        {
            HandleCreate(fileName);
        }

        private void FileSysWatcher_Removed(string fileName)
        {
            var filePath = System.IO.Path.Combine(DirectoryPath, fileName);

            FileDeleted?.Invoke(this, new EventArgs<string>(filePath));
        }

        private void FileSysWatcher_Error()
        {
            // The failed watcher is dropped and polling starts again, so a directory that was
            // removed and recreated is picked up once it exists.
            fileSysWatcher.Dispose();
            fileSysWatcher = null;

            InitializeWatcher();
        }

        #region IDisposable Support
        private bool disposed;

        public void Dispose()
        {
            // Only the first call releases the watcher, and the disposed flag also stops a pending
            // directory poll from creating one.
            if (!disposed)
            {
                OnDispose(true);

                disposed = true;

                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (fileSysWatcher != null)
                {
                    fileSysWatcher.Dispose();
                    fileSysWatcher = null;
                }
            }
        }

        ~FileSystemDirectoryWatcher()
        {
            // With disposing set to false, nothing is released here.
            OnDispose(false);
        }
        #endregion
    }
}
