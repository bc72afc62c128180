using System;
using System.IO;
using Maps.Plugins.Services;
using Rendario.Applications.Perseus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugins.Services.Tests
{
    /// <summary>Plays the host: builds the stand-in application and starts the services.</summary>
    internal static class Host
    {
        public static ServiceLocator.ServiceLocator Start(PerseusApplication application = null)
        {
            application = application ?? new PerseusApplication(NewFolder());
            var locator = ServicesStartup.Start(application);
            application.RegisterHostServices(locator);
            return locator;
        }

        /// <summary>A new empty folder under the temporary folder.</summary>
        public static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Maps.Tests", Guid.NewGuid().ToString())).FullName;
    }
}
