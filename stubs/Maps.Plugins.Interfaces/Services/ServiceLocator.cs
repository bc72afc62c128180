// Stand-in for the plug-in SDK's service locator contract.
using System;

namespace Maps.Plugins.Interfaces.Services.ServiceLocator
{
    public interface IPluginsServiceLocator
    {
        bool IsServicesInitialized { get; }
        void RegisterService<T>(Func<object?> creationFunc);
        bool IsServiceRegistered<T>();
        T GetService<T>();
        void InitializeServices();
        event EventHandler? ServicesIntitialized;
        void WaitForServiceInitialized();
    }
}
