// The host's part: builds the stand-in host application, starts the services, opens the project
// folder named on the command line (default: ExampleProject, created when missing) and reports what
// the services did and see.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Maps.Common.PerseusBase;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Services;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views;

internal static class Program
{
    private static int Main(string[] args)
    {
        var application = new PerseusApplication();
        var locator = ServicesStartup.Start(application);
        application.RegisterHostServices(locator);

        // The pieces that plug-ins provide. This host loads no plug-ins, so their loading is
        // finished right after the start.
        locator.RegisterService<IMicroscopeManager>(() => application.ActiveMicroscopeManager);
        locator.RegisterService<IAcquisitionJobDirector>(() => new AcquisitionJobDirector());
        locator.GetService<IIsSimulationService>().MarkPluginsInitialized();

        // Creates and sets going every service, before any project opens. This host runs without
        // WPF, so it does not call ServicesStartup.RegisterWpfServices, which a WPF host calls first.
        locator.InitializeServices();
        application.OnStarted();

        var logging = locator.GetService<ILoggingService>();
        logging.LogInfo("Example host started", Originator.Application);

        Console.WriteLine("Log folder: " + Path.GetFullPath(logging.LogLocation));
        var applicationLog = Path.Combine(logging.LogLocation, "Maps3.Infra.log");
        Console.WriteLine("Lines in " + Path.GetFileName(applicationLog) + ":");
        foreach (var line in ReadLog(applicationLog))
        {
            Console.WriteLine("  " + line);
        }

        // The host hands its viewer to the services, and its handler of the field of view they ask for.
        var viewer = new Viewer(application.ProjectService);
        var viewerService = locator.GetService<IViewerService>();
        viewerService.SetViewer(viewer);
        locator.GetService<IViewerSuspendService>().SetViewer(viewer);
        viewerService.CurrentFovChanged = (sender, e) => viewer.CenterAndZoomOn(e.Value, false);
        Console.WriteLine("Viewer initialized: " + viewerService.ViewerIsInitialized);

        var projectManager = locator.GetService<IProjectManagerService>();
        var layersManager = locator.GetService<ILayersManagerService>();
        var project = application.ProjectService.OpenProject(args.Length > 0 ? args[0] : "ExampleProject");
        project.LayerGroups.Add(new LayerGroup { DisplayName = "Example group" });

        var current = projectManager.CurrentProject;
        Console.WriteLine("Current project: " + current.DisplayName + " (" + current.Guid + ") in " + current.FileSystemLocation);
        Console.WriteLine("Recent projects:");
        foreach (var info in projectManager.Projects)
        {
            Console.WriteLine("  " + info.DisplayName + " in " + info.FileSystemLocation);
        }
        Console.WriteLine("Root layer groups:");
        foreach (var group in layersManager.GetRootLayerGroups())
        {
            Console.WriteLine("  " + group.DisplayName + " (" + group.Guid + ")");
        }
        application.OnClosing();
        return 0;
    }

    private static string[] ReadLog(string path)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            return reader.ReadToEnd().TrimEnd('\0').Split('\n').Where(l => l.Length > 0).ToArray();
        }
    }
}
