// Stand-in for the Maps common library's static service locator (Maps.Common.Services.MapsServices).
// It hands every call on to the plug-in services locator that the start gives it.
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.ServiceLocator;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        public static IPluginsServiceLocator? Locator { get; set; }

        public static T GetService<T>() => Locator!.GetService<T>();

        /// <summary>All services registered for T: the one registered, or none (also when its creation gives none).</summary>
        public static IEnumerable<T> GetServices<T>() =>
            Locator != null && Locator.IsServiceRegistered<T>() && Locator.GetService<T>() is T service ? new[] { service } : new T[0];
    }
}
