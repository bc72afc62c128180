/*
 * Each call builds a fresh watcher for fullPath, which starts polling for that directory at once.
 */
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public class DirectoryWatcherService : IDirectoryWatcherService
    {
        public IDirectoryWatcher CreateWatcher(string fullPath)
        {
            return new FileSystemDirectoryWatcher(fullPath);
        }
    }
}
