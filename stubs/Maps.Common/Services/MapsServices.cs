// Stand-in for the Maps common library's static service locator (Maps.Common.Services.MapsServices).
// It hands every call on to the plug-in services locator that the start gives it; GetServices also
// asks the host's plug-in container, through the host application registered there.
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services.ServiceLocator;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        public static IPluginsServiceLocator? Locator { get; set; }

        public static T GetService<T>() => Locator!.GetService<T>();

        /// <summary>
        /// Every service of type T: the one registered for T (none when its creation gives none), then
        /// every other loaded plug-in of the host's plug-in container that is a T.
        /// </summary>
        public static IEnumerable<T> GetServices<T>()
        {
            if (Locator == null)
                return new T[0];
            var registered = Locator.IsServiceRegistered<T>() && Locator.GetService<T>() is T service ? new[] { service } : new T[0];
            var plugins = Locator.IsServiceRegistered<IPerseusApplication>() ? Locator.GetService<IPerseusApplication>().PluginContainer.GetServices<T>() : new T[0];
            return registered.Concat(plugins).Distinct().ToList();
        }
    }
}
