/*
 * Decides once whether the application is running against a simulator and caches that answer. The
 * first read of IsSimulation waits until MarkPluginsInitialized signals the event, or three
 * minutes pass. It then asks the registered microscope manager for its plugin GUID. The result is
 * true only if that GUID is one of two listed values and a process with the given simulator name
 * is running. Later reads return the stored value without waiting, and Dispose releases the wait
 * handle.
 */
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using System;
using System.Diagnostics;
using System.Threading;

namespace Maps.Plugins.Services.Services.IsSimulationService
{
    public class IsSimulationService : IIsSimulationService, IDisposable
    {
        private bool isSimulation;
        private bool isInitialized;
        /// <summary>
        /// Starts unsignalled, so every evaluation before MarkPluginsInitialized blocks on it.
        /// </summary>
        private readonly ManualResetEvent pluginsInitialized = new ManualResetEvent(false);

        /// <summary>
        /// A missing microscope manager, any other plugin GUID, or no running simulator process all
        /// yield false.
        /// </summary>
        private bool GetIsSimulation()
        {
            // Wait until Maps has a chance to load the plugins.
            pluginsInitialized.WaitOne(TimeSpan.FromMinutes(3));

            var microscopeService = MapsServices.GetService<IMicroscopeManager>();

            if (microscopeService != null)
            {
                if (microscopeService.PluginGuid == new Guid("{bb3b6396-7dbc-41da-810a-32b583f4d214}") ||
                    microscopeService.PluginGuid == new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}"))
                {
                    // A matching plugin alone is not enough; the named simulator process must also
                    // be running at the moment of the check.
                    if (Process.GetProcessesByName("RendarioScuBoardSimulator").Length > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool IsSimulation
        {
            get
            {
                // The check runs only on the first read, so a simulator started or stopped later
                // is not noticed; that first read can block for up to three minutes.
                if (!isInitialized)
                {
                    isSimulation = GetIsSimulation();
                    isInitialized = true;
                }

                return isSimulation;
            }
        }

        /// <summary>
        /// Call this once plugins are loaded so a pending or future IsSimulation read can proceed
        /// at once.
        /// </summary>
        public void MarkPluginsInitialized()
        {
            pluginsInitialized.Set();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the wait handle is released, and only when called from Dispose rather than a
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                pluginsInitialized.Dispose();
            }
        }
    }
}
