/*
 * Wraps directory and path calls behind IFileIOWrapperService. CopyDirectory checks the source,
 * runs a DirectoryCopier and turns any exception into a logged false result. The other two methods
 * pass straight through to Directory.GetDirectories and Path.GetFileName.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public class FileIoWrapperService : IFileIOWrapperService
    {
        /// <summary>
        /// Returns true only when the source exists and copier.Start returns without throwing;
        /// failures are logged, not rethrown, so callers must check the result.
        /// </summary>
        public bool CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            if (!Directory.Exists(sourceDirectory))
            {
                Log.Error($"Failed to copy directory. Source directory '{sourceDirectory}' doesn't exist");
                return false;
            }

            Log.Info($"Attempting directory copy from {sourceDirectory} to {destinationDirectory}");
            // The token source is disposed at the end of this block, after Start has returned or
            // thrown.
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
            {
                DirectoryCopier copier = new DirectoryCopier(sourceDirectory, destinationDirectory, cancellationTokenSource.Token);
                try
                {
                    copier.Start();
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to copy directory. Error: {ex.Message}", ex);
                    return false;
                }
            }
            return true;
        }

        public string[] Directory_GetDirectories(string directory)
        {
            return Directory.GetDirectories(directory);
        }

        public string Path_GetFileName(string fileName)
        {
            return Path.GetFileName(fileName);
        }
    }
}
