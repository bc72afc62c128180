// Stand-in for the host application (Rendario/Perseus): its interface with only the members that
// the services use, and a plain class that a host's part fills in.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        /// <summary>True when the host was started by UI automation.</summary>
        bool IsAutomationRun { get; }

        /// <summary>Tells of changes to the current project.</summary>
        IProjectWatcher ProjectWatcher { get; }

        /// <summary>The plug-ins the host has loaded.</summary>
        IPluginContainer PluginContainer { get; }

        IStitchManager StitchManager { get; }

        /// <summary>The microscope plug-in's manager, or null while none is active.</summary>
        Maps.Plugins.Interfaces.IMicroscopeManager ActiveMicroscopeManager { get; }

        /// <summary>The host's service container; it hands out the services by type.</summary>
        object ServiceContainer { get; }

        IPerseusApplicationInfo PerseusApplicationInfo { get; }

        bool IsOnline { get; }

        event System.EventHandler Closing;

        event System.EventHandler Started;

        IProcessingJobDirector ProcessingJobDirector { get; }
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

        /// <summary>The host's parts; appDataDir (default: the user's application data, "Maps") holds the program's settings.</summary>
        public PerseusApplication(string appDataDir = null)
        {
            appDataDir = appDataDir ?? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Maps");
            ProjectService = new ProjectService(ProjectWatcher, ProjectHistory);
            ConfigurationService = new ConfigurationService(appDataDir, appDataDir, typeof(PerseusApplication).Assembly.GetName().Version);
            ImagePyramidManager = new ImagePyramidManager(ProjectService);
            TileLayerService = new TileLayerService(ProjectService);
            ConfigurationService.AddSettings(new UserSettings());
            ConfigurationService.AddSettings(new UserInterfaceSettings());
            ConfigurationService.AddSettings(new Rendario.Applications.Perseus.Base.Interfaces.NavigationSettings());
            ConfigurationService.AddSettings(new StitchingSettings());
            HolderManagerService = new HolderManager.HolderManagerService(appDataDir);
        }

        public Maps.Plugins.Interfaces.IMicroscopeManager ActiveMicroscopeManager { get; set; }

        public ProjectWatcher ProjectWatcher { get; } = new ProjectWatcher();
        public PluginContainer PluginContainer { get; } = new PluginContainer();
        public StitchManager StitchManager { get; } = new StitchManager();
        public ProjectHistory ProjectHistory { get; } = new ProjectHistory();
        public ProjectService ProjectService { get; }
        public ConfigurationService ConfigurationService { get; }
        public DialogService DialogService { get; } = new DialogService();
        public ImagePyramidManager ImagePyramidManager { get; }
        public HistogramManager HistogramManager { get; } = new HistogramManager();
        public TileLayerService TileLayerService { get; }
        public DialogFactoryService DialogFactoryService { get; } = new DialogFactoryService();

        IProjectWatcher IPerseusApplication.ProjectWatcher => ProjectWatcher;
        IPluginContainer IPerseusApplication.PluginContainer => PluginContainer;
        IStitchManager IPerseusApplication.StitchManager => StitchManager;

        /// <summary>Registers the host's own services with the locator that the services' start made.</summary>
        public void RegisterHostServices(Maps.Plugins.Interfaces.Services.ServiceLocator.IPluginsServiceLocator locator)
        {
            locator.RegisterService<IProjectService>(() => ProjectService);
            locator.RegisterService<IProjectHistory>(() => ProjectHistory);
            locator.RegisterService<IConfigurationService>(() => ConfigurationService);
            locator.RegisterService<Maps.Plugins.Interfaces.Services.DialogService.IDialogService>(() => DialogService);
            locator.RegisterService<IImagePyramidManager>(() => ImagePyramidManager);
            locator.RegisterService<IHistogramService>(() => HistogramManager);
            locator.RegisterService<ITileLayerService>(() => TileLayerService);
            locator.RegisterService<Maps.Plugins.Interfaces.Services.DialogFactoryService.IDialogFactoryService>(() => DialogFactoryService);
            locator.RegisterService<Rendario.Applications.Perseus.Interfaces.Services.ILookupTableService>(() => LookupTableService);
            locator.RegisterService<Rendario.Applications.Perseus.HolderManager.IHolderManagerService>(() => HolderManagerService);
            locator.RegisterService<Maps.Plugins.Interfaces.Services.ITileLayerValidationManager>(() => TileLayerValidationManager);
            ServiceContainer = locator;
        }

        /// <summary>The locator given to RegisterHostServices.</summary>
        public object ServiceContainer { get; private set; }

        public PerseusApplicationInfo PerseusApplicationInfo { get; } = new PerseusApplicationInfo { Version = typeof(PerseusApplication).Assembly.GetName().Version };

        IPerseusApplicationInfo IPerseusApplication.PerseusApplicationInfo => PerseusApplicationInfo;

        public bool IsOnline { get; set; }

        public event System.EventHandler Closing;

        public event System.EventHandler Started;

        /// <summary>The host's main window has opened.</summary>
        public void OnStarted() => Started?.Invoke(this, System.EventArgs.Empty);

        /// <summary>The host's main window is closing.</summary>
        public void OnClosing() => Closing?.Invoke(this, System.EventArgs.Empty);

        public Rendario.Applications.Perseus.Interfaces.Services.LookupTableService LookupTableService { get; } = new Rendario.Applications.Perseus.Interfaces.Services.LookupTableService();

        public ProcessingJobDirector ProcessingJobDirector { get; } = new ProcessingJobDirector();
        public HolderManager.HolderManagerService HolderManagerService { get; }
        public TileLayerValidationManager TileLayerValidationManager { get; } = new TileLayerValidationManager();

        IProcessingJobDirector IPerseusApplication.ProcessingJobDirector => ProcessingJobDirector;
    }
}
