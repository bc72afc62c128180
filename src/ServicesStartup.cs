/*
 * Builds the service registry in two stages: Start fills a new locator with lazy factories for the
 * services that need no WPF and publishes it through MapsServices, and RegisterWpfServices adds
 * the WPF ones to the same locator. Each factory is wrapped by Once, so all interfaces registered
 * with one factory share one instance, made on the first request by whichever thread asks first.
 * Factories fetch their dependencies from the locator as they run, so a dependency only has to be
 * registered before the first request for the service that needs it. Initialized runs a service's
 * setup inside that one-time creation; OnceThenInitialized runs it just after, for a setup that
 * fetches its own service.
 */
using System;
using System.Threading;
using Maps.Common.OpenCV;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Licensing;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.BugreportService;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Interfaces.Services.ServiceLocator;
using Maps.Plugins.Interfaces.Services.ZenvetoDataReaderService;
using Maps.Plugins.Services.JobControl;
using Maps.Plugins.Services.Services.ApplicationService;
using Maps.Plugins.Services.Services.AutomationStateService;
using Maps.Plugins.Services.Services.IsSimulationService;
using Maps.Plugins.Services.Services.JobEstimationStatisticsService;
using Maps.Common.Services.BusinessAnalyticsService;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Services.JobControl;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Creates the service locator, hands it to <see cref="MapsServices"/> and registers every service
    /// that WPF is not needed to create under each interface it is fetched by (those that need it in
    /// <see cref="RegisterWpfServices"/>). The host creates them all with InitializeServices once
    /// its own services and the plug-ins' pieces are registered; until then a request creates one.
    /// </summary>
    public static class ServicesStartup
    {
        /// <summary>
        /// No service is created during Start, because every GetService call here sits inside a
        /// lambda. A second call replaces MapsServices.Locator and subscribes a second
        /// ProjectChanged handler on the same application.
        /// </summary>
        public static ServiceLocator.ServiceLocator Start(IPerseusApplication application)
        {
            var locator = new ServiceLocator.ServiceLocator();
            // Set before any factory can run, because some factories, such as the disk space
            // monitor's, fetch services through MapsServices rather than through the captured
            // locator; both reach this same registry.
            MapsServices.Locator = locator;

            // With the application and the locator themselves registered, services can fetch the
            // host and, through IPluginsServiceLocator, the registry without being handed either.
            locator.RegisterService<IPerseusApplication>(() => application);
            locator.RegisterService<IPluginsServiceLocator>(() => locator);

            // One Func backs two registrations, so ILoggingService and IAdapterLoggingService
            // return the same LoggingService, created by the first request for either; the
            // dispatcher, job control, layers manager, job task, image data, menu, holder and UI
            // population services follow the same pattern.
            var logging = Once(() => new LoggingService.LoggingService());
            locator.RegisterService<ILoggingService>(logging);
            locator.RegisterService<IAdapterLoggingService>(logging);
            locator.RegisterService<IPerformanceLoggingService>(Once(() => new PerformanceLoggingService.PerformanceLoggingService()));
            locator.RegisterService<INotificationsService>(Once(() => new NotificationsService.NotificationsService()));
            locator.RegisterService<IFeatureFlagsService>(Once(() => new FeatureFlagsService()));
            locator.RegisterService<IFileIOWrapperService>(Once(() => new FileIoWrapperService()));
            locator.RegisterService<IDirectoryWatcherService>(Once(() => new DirectoryWatcherService()));
            var dispatcher = Once(() => new DispatcherService());
            locator.RegisterService<IDispatcherService>(dispatcher);
            locator.RegisterService<IDispatcherContainer>(dispatcher);
            // Initialized runs Initialize inside the Lazy factory, so concurrent requests block
            // until setup ends and never get a half-built lock service; if the constructor or
            // Initialize throws, that exception is cached and rethrown on every later request.
            locator.RegisterService<ISystemLockService>(Once(() => Initialized(new SystemLockService(), s => s.Initialize())));
            // IsAutomationRun is read when the service is first created, not during Start, so the
            // service keeps whatever the application reports at that moment.
            locator.RegisterService<IAutomationStateService>(Once(() => new AutomationStateService(application.IsAutomationRun)));
            locator.RegisterService<ITranslationService>(Once(() => new TranslationService()));
            locator.RegisterService<ILayerLockService>(Once(() => new LayerLockService()));
            locator.RegisterService<ILayerTileLockService>(Once(() => new LayerTileLockService()));
            var postAcquisition = Once(() => new JobControlPostAcquisitionService());
            locator.RegisterService<IJobControlPostAcquisitionService>(postAcquisition);
            locator.RegisterService<IJobControlPostAcquisitionContainerService>(postAcquisition);
            var timeEstimation = Once(() => new JobControlTimeEstimationService());
            locator.RegisterService<IJobControlTimeEstimationService>(timeEstimation);
            locator.RegisterService<IJobControlTimeEstimationContainerService>(timeEstimation);

            // The pyramid manager is fetched only when the layers manager is first built, so
            // IImagePyramidManager needs to be registered by then, not before this line;
            // Initialize then receives the application's plug-in container.
            var layersManager = Once(() => Initialized(
                new LayerManagerService(application, application.StitchManager, locator.GetService<IImagePyramidManager>()),
                s => s.Initialize(application.PluginContainer)));
            locator.RegisterService<ILayersManagerService>(layersManager);
            locator.RegisterService<ICoreLayersManagerService>(layersManager);
            locator.RegisterService<IViewerSuspendService>(Once(() => new ViewerSuspendService()));
            locator.RegisterService<IViewerService>(Once(() => Initialized(new ViewerService(), s => s.Initialize())));
            locator.RegisterService<IViewerObjectsService>(Once(() => Initialized(new ViewerObjectsService(), s => s.Initialize(application.ProjectWatcher))));
            locator.RegisterService<IViewerInteractionService>(Once(() => new ViewerInteractionService(locator.GetService<IDialogService>())));
            locator.RegisterService<IZStackBrowserService>(Once(() => Initialized(new ZStackBrowserService(), s => s.Initialize())));
            locator.RegisterService<IProjectManagerService>(Once(() => new ProjectManagerService(application.ProjectWatcher, locator.GetService<IProjectHistory>())));
            locator.RegisterService<IProjectAutoSaveService>(Once(() => new ProjectAutoSaveService()));
            locator.RegisterService<IConfigurationProvider>(Once(() => Initialized(new ConfigurationProvider(null), s => s.Initialize())));
            locator.RegisterService<IDataStorageService>(Once(() => new DataStorageService()));
            var jobTasks = Once(() => new JobTaskService());
            locator.RegisterService<IJobTaskService>(jobTasks);
            locator.RegisterService<IJobTaskServiceHandler>(jobTasks);
            // Building the info service also builds the layers manager if nothing has yet, because
            // its factory asks the locator for it; chains of such lookups create services in
            // dependency order, and two factories that ask for each other re-enter a Lazy, which
            // throws InvalidOperationException.
            locator.RegisterService<IInfoService>(Once(() => new InfoService(locator.GetService<IProjectService>(), locator.GetService<ILayersManagerService>())));

            locator.RegisterService<ISelectionServiceHandler>(Once(() => Initialized(new SelectionServiceHandler(), s => s.Initialize(application.ProjectWatcher))));
            locator.RegisterService<ISelectionService>(Once(() => Initialized(new SelectionService(), s => s.Initialize())));
            locator.RegisterService<ILayerMergingService>(Once(() => new LayerMergingService()));
            locator.RegisterService<ILayerExporterFactory>(Once(() => new LayerExporterFactory()));
            locator.RegisterService<ILayerExportService>(Once(() => new LayerExportService(locator.GetService<ILayerExporterFactory>())));
            locator.RegisterService<IAnalyticsService>(Once(() => new AnalyticsService.AnalyticsService()));

            var imageData = Once(() => Initialized(new ImageDataService(locator.GetService<IImagePyramidManager>()), s => s.Initialize()));
            locator.RegisterService<IImageDataService>(imageData);
            locator.RegisterService<IImageNameGenerator>(imageData);
            // The IImageDataService it receives is the same ImageDataService as
            // IImageNameGenerator, already initialized, because both interfaces share the
            // imageData factory.
            locator.RegisterService<IImageProcessingService>(Once(() => new ImageProcessingService(locator.GetService<IImageDataService>(), new OpenCVWrapper())));
            locator.RegisterService<Maps.Common.Utils.IHistogramService>(Once(() => new HistogramService()));
            locator.RegisterService<IGridDetectionService>(Once(() => new GridDetectionService()));
            locator.RegisterService<IFocusStackProcessingService>(Once(() => new FocusStackProcessingService()));

            // The project log follows the host's current project.
            application.ProjectWatcher.ProjectChanged += (sender, e) =>
            {
                // Fetched when the event fires rather than captured, so the first project change
                // creates the logging service if nothing has asked for it yet; Once makes it the
                // same instance every other request gets.
                var logging = locator.GetService<ILoggingService>();
                // A null NewProject means there is no current project any more, so project logging
                // is switched off instead of pointed at a folder.
                if (e.NewProject != null)
                    logging.SetProjectLog(e.NewProject.FileSystemLocation);
                else
                    logging.DisableProjectLog();
            };

            // The licence service, which always refuses here.
            locator.RegisterService<ILicenseService>(Once(() => new LicenseService()));

            // The job director is a plug-in's: the host registers it before the monitor is fetched.
            locator.RegisterService<IDiskSpaceMonitor>(Once(() => Initialized(
                new DiskSpaceMonitor(MapsServices.GetService<IAcquisitionJobDirector>(), application.ProjectWatcher),
                s => s.Initialize())));
            // Program calls MarkPluginsInitialized on this service before InitializeServices; the
            // instance made by that request is the one every later request gets, so the mark
            // persists.
            locator.RegisterService<IIsSimulationService>(Once(() => new IsSimulationService()));
            locator.RegisterService<IInternetService>(Once(() => new InternetService.InternetService()));
            locator.RegisterService<IBugReportService>(Once(() => new BugReportService.BugReportService()));
            locator.RegisterService<IAutoUpdateService>(Once(() => new AutoUpdateService.AutoUpdateService()));
            locator.RegisterService<IJobEstimationStatisticsService>(Once(() => new JobEstimationStatisticsService()));
            locator.RegisterService<IBusinessAnalyticsService>(Once(() => new BusinessAnalyticsService()));
            // Menus and workflows; the services that need WPF are in RegisterWpfServices.
            var menuPopulation = Once<IMenuPopulationService>(() => Initialized(new MenuPopulationService(), s => s.Initialize()));
            locator.RegisterService<IMenuPopulationService>(menuPopulation);
            locator.RegisterService<IMenuPluginContainer>(menuPopulation);
            locator.RegisterService<IWorkflowService>(Once(() => new WorkflowService()));

            // Stitching: its Initialize makes the auto-stitch monitor, which fetches the service itself.
            locator.RegisterService<IStitchingService>(OnceThenInitialized(() => new Stitching.StitchingService(application), s => s.Initialize()));
            locator.RegisterService<ITileLayerCollectionSyncService>(Once(() => new TileLayerSyncService.TileLayerCollectionSyncService()));
            locator.RegisterService<ITileLayerCreationService>(Once(() => new TileLayerCreationService()));
            locator.RegisterService<ITileLayerValidationService>(Once(() => new TileLayerValidationService(locator.GetService<ITileLayerValidationManager>())));
            locator.RegisterService<ITileSetTemplatesService>(Once(() => new TileSetTemplatesService(locator.GetService<ITileLayerService>())));
            var holders = Once(() => Initialized(new HolderService(application.ProjectWatcher), s => s.Initialize(application.PluginContainer)));
            locator.RegisterService<IHolderService>(holders);
            locator.RegisterService<IHolderServiceInternal>(holders);
            // AppDataDir is read from IConfigurationService when the definition service is first
            // created and passed to its constructor as a value.
            locator.RegisterService<IHolderDefinitonManager>(Once(() => Initialized(
                new HolderDefinitionService(locator.GetService<IConfigurationService>().AppDataDir),
                s => s.Initialize(application.PluginContainer))));
            locator.RegisterService<IFocalReferencePlaneService>(Once(() => new FocalReferencePlaneService()));

            return locator;
        }

        /// <summary>
        /// The second part of the start: registers the services that need WPF to be created (data
        /// import, the ZENVETO reader, UI registry, layout, hot keys, application and the layer action
        /// panel). A host with WPF calls it after <see cref="Start"/> and before
        /// <see cref="ServiceLocator.ServiceLocator.InitializeServices"/>.
        /// </summary>
        public static void RegisterWpfServices(ServiceLocator.ServiceLocator locator, IPerseusApplication application)
        {
            locator.RegisterService<IDataImportService>(Once(() => new DataImportService.DataImportService()));
            locator.RegisterService<IZenvetoDataReaderService>(Once(() => new Services.ZenvetoDataReaderService.ZenvetoDataReaderService()));
            var uiPopulation = Once<IUIPopulationService>(() => Initialized(new UIPopulationService(), s => s.Initialize()));
            locator.RegisterService<IUIPopulationService>(uiPopulation);
            locator.RegisterService<IUIPluginContainer>(uiPopulation);
            // The IUIPluginContainer it receives is the UIPopulationService also registered as
            // IUIPopulationService, already initialized, since its Initialize runs inside its Once
            // factory.
            locator.RegisterService<ILayoutService>(Once<ILayoutService>(() => Initialized(new LayoutService(locator.GetService<IUIPluginContainer>()), s => s.Initialize())));
            locator.RegisterService<IApplicationHotKeysService>(Once<IApplicationHotKeysService>(() => new ApplicationHotKeysService()));
            locator.RegisterService<IApplicationService>(Once(() => Initialized(new ApplicationService(application), s => s.Initialize())));
            // ILayersManagerService and ISelectionService are registered only by Start, so this
            // method must be given the locator Start returned.
            locator.RegisterService<ILayerActionPanelService>(Once(() => new LayerActionPanelService(
                locator.GetService<ILayersManagerService>(), locator.GetService<ISelectionService>(), locator.GetService<IApplicationService>())));
        }

        /// <summary>One instance for every interface the creation function is registered under.</summary>
        private static Func<object?> Once<T>(Func<T> create)
        {
            // ExecutionAndPublication lets one thread run create while other callers block for its
            // result; a failure in create is cached and rethrown on every later call, and a create
            // that asks, directly or through another factory, for this same service throws
            // InvalidOperationException.
            var instance = new Lazy<T>(create, LazyThreadSafetyMode.ExecutionAndPublication);
            // The Lazy lives in this closure, so an instance is shared only by registrations given
            // this same Func; calling Once twice for one class makes two instances.
            return () => instance.Value;
        }

        /// <summary>
        /// Like Once, then initialize runs once; the service is handed out already to requests made
        /// while it initializes (on the same thread), so an Initialize may fetch the service itself.
        /// </summary>
        private static Func<object?> OnceThenInitialized<T>(Func<T> create, Action<T> initialize)
        {
            var instance = new Lazy<T>(create, LazyThreadSafetyMode.ExecutionAndPublication);
            // An int rather than a bool, because Interlocked.Exchange works on int.
            var initialized = 0;
            return () =>
            {
                var service = instance.Value;
                // The flag becomes 1 before initialize starts, so a request made from inside
                // initialize, or by any caller after that, returns the instance at once without
                // waiting for initialize to finish; if initialize throws, the flag stays 1 and it
                // is never run again.
                if (Interlocked.Exchange(ref initialized, 1) == 0)
                    initialize(service);
                return service;
            };
        }

        /// <summary>
        /// Runs initialize on the freshly built service and returns it, so a factory builds and
        /// sets up a service in one expression; inside Once this makes setup part of the one-time
        /// creation.
        /// </summary>
        private static T Initialized<T>(T service, Action<T> initialize)
        {
            initialize(service);
            return service;
        }
    }
}
