using System;
using System.IO;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Services;
using Rendario.Applications.Perseus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugins.Services.Tests
{
    /// <summary>Plays the host: builds the stand-in application and starts the services.</summary>
    internal static class Host
    {
        /// <summary>
        /// Starts the services, registers the host's own services, the pieces that plug-ins provide
        /// (the application's microscope manager and the given or a new job director), tells the
        /// services that plug-in loading has finished and creates them all (without WPF, so without
        /// RegisterWpfServices).
        /// </summary>
        public static ServiceLocator.ServiceLocator Start(PerseusApplication application = null, IAcquisitionJobDirector jobDirector = null)
        {
            // One host runs in a process: the previous start's auto-save, which saves whatever
            // project is current, stops as it would when that host's process ended.
            (last?.GetService<IProjectAutoSaveService>())?.Dispose();
            application = application ?? new PerseusApplication(NewFolder());
            var locator = ServicesStartup.Start(application);
            application.RegisterHostServices(locator);
            locator.RegisterService<IMicroscopeManager>(() => application.ActiveMicroscopeManager);
            var director = jobDirector ?? new AcquisitionJobDirector();
            locator.RegisterService<IAcquisitionJobDirector>(() => director);
            locator.GetService<IIsSimulationService>().MarkPluginsInitialized();

            // The tests start the services many times in one process. The internet check is made
            // here first, so the job statistics service's check at creation reads its answer
            // instead of waiting on the network on the thread pool, which Mono grows by only one
            // thread each half second.
            _ = locator.GetService<IInternetService>().IsInternetAvailable;
            locator.InitializeServices();
            return last = locator;
        }

        private static ServiceLocator.ServiceLocator last;

        /// <summary>A new empty folder under the temporary folder.</summary>
        public static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Maps.Tests", Guid.NewGuid().ToString())).FullName;
    }
}
