using Maps.Plugins.Services;
using Rendario.Applications.Perseus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugins.Services.Tests
{
    /// <summary>Plays the host: builds the stand-in application and starts the services.</summary>
    internal static class Host
    {
        public static ServiceLocator.ServiceLocator Start(PerseusApplication application = null) =>
            ServicesStartup.Start(application ?? new PerseusApplication());
    }
}
