// Stand-in for the host application (Rendario/Perseus): its interface with only the members that
// the services use, and a plain class that a host's part fills in.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        /// <summary>True when the host was started by UI automation.</summary>
        bool IsAutomationRun { get; }

        /// <summary>The microscope plug-in's manager, or null while none is active.</summary>
        Maps.Plugins.Interfaces.IMicroscopeManager ActiveMicroscopeManager { get; }

        IPluginContainer PluginContainer { get; }

        IProjectService ProjectService { get; }

        IProjectWatcher ProjectWatcher { get; }

        Maps.Plugins.Interfaces.Services.DialogService.IDialogService DialogService { get; }

        IConfigurationService ConfigurationService { get; }
    }

    public interface IDispatcherContainer
    {
        System.Windows.Threading.Dispatcher Dispatcher { get; set; }
    }
}

namespace Rendario.Applications.Perseus
{
    using Rendario.Applications.Perseus.Interfaces;

    public class PerseusApplication : IPerseusApplication
    {
        public bool IsAutomationRun { get; set; }

        public Maps.Plugins.Interfaces.IMicroscopeManager ActiveMicroscopeManager { get; set; }

        public IPluginContainer PluginContainer { get; set; } = new PluginContainer();

        public IProjectService ProjectService { get; set; } = new ProjectService();

        public IProjectWatcher ProjectWatcher { get; set; } = new ProjectWatcher();

        public Maps.Plugins.Interfaces.Services.DialogService.IDialogService DialogService { get; set; } =
            new Maps.Plugins.Interfaces.Services.DialogService.DialogService();

        public IConfigurationService ConfigurationService { get; set; } = new ConfigurationService();
    }
}
