using System;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Licensing;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.BugreportService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Interfaces.Services.ServiceLocator;
using Maps.Plugins.Services.JobControl;
using Maps.Plugins.Services.Services.AutomationStateService;
using Maps.Plugins.Services.Services.IsSimulationService;
using Maps.Plugins.Services.Services.JobEstimationStatisticsService;
using Maps.Common.Services.BusinessAnalyticsService;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Services.JobControl;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Creates the service locator, hands it to <see cref="MapsServices"/> and registers every service
    /// under each interface it is fetched by. Services are created on first request.
    /// </summary>
    public static class ServicesStartup
    {
        public static ServiceLocator.ServiceLocator Start(IPerseusApplication application)
        {
            var locator = new ServiceLocator.ServiceLocator();
            MapsServices.Locator = locator;

            locator.RegisterService<IPerseusApplication>(() => application);
            locator.RegisterService<IPluginsServiceLocator>(() => locator);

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
            locator.RegisterService<ISystemLockService>(Once(() => Initialized(new SystemLockService(), s => s.Initialize())));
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

            // The host's own pieces, and the licence service that always refuses here.
            locator.RegisterService<IProjectService>(() => application.ProjectService);
            locator.RegisterService<IDialogService>(() => application.DialogService);
            locator.RegisterService<IConfigurationService>(() => application.ConfigurationService);
            locator.RegisterService<ILicenseService>(Once(() => new LicenseService()));

            // The job director is a plug-in's: the host registers it before the monitor is fetched.
            locator.RegisterService<IDiskSpaceMonitor>(Once(() => Initialized(
                new DiskSpaceMonitor(MapsServices.GetService<IAcquisitionJobDirector>(), application.ProjectWatcher),
                s => s.Initialize())));
            locator.RegisterService<IIsSimulationService>(Once(() => new IsSimulationService()));
            locator.RegisterService<IInternetService>(Once(() => new InternetService.InternetService()));
            locator.RegisterService<IBugReportService>(Once(() => new BugReportService.BugReportService()));
            locator.RegisterService<IAutoUpdateService>(Once(() => new AutoUpdateService.AutoUpdateService()));
            locator.RegisterService<IJobEstimationStatisticsService>(Once(() => new JobEstimationStatisticsService()));
            locator.RegisterService<IBusinessAnalyticsService>(Once(() => new BusinessAnalyticsService()));

            return locator;
        }

        /// <summary>One instance for every interface the creation function is registered under.</summary>
        private static Func<object?> Once<T>(Func<T> create)
        {
            var instance = new Lazy<T>(create, LazyThreadSafetyMode.ExecutionAndPublication);
            return () => instance.Value;
        }

        private static T Initialized<T>(T service, Action<T> initialize)
        {
            initialize(service);
            return service;
        }
    }
}
