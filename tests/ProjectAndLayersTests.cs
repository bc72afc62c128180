/*
 * Exercises the plug-in-facing services of a Perseus application against real project folders:
 * layer management, viewer drawing suspension, the project manager and history, the project log,
 * auto-save, configuration and data storage, and the info and job task services. xUnit makes a new
 * instance of the class for every test, so each test gets its own PerseusApplication, started
 * through Host.Start to obtain the service locator. Most tests open a project, build a layer tree
 * with Add, then call a service and observe it through its events, the host project model or files
 * under the project folder. Some private LayerManagerService steps are invoked by reflection, so
 * their exceptions arrive wrapped in TargetInvocationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Timers;
using Maps.Common.PerseusBase;
using Maps.Common.Services.Logging;
using Maps.Common.SystemWrappers.Timer;
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Exceptions;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views;
using Xunit;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;
using ProjectInfo = Rendario.Applications.Perseus.Interfaces.ProjectInfo;

namespace Maps.Plugins.Services.Tests
{
    public class ProjectAndLayersTests
    {
        /// <summary>
        /// Built per test instance from a folder given by Host.NewFolder, so no test sees another
        /// test's projects, history or settings.
        /// </summary>
        private readonly PerseusApplication app = new PerseusApplication(Host.NewFolder());
        /// <summary>
        /// Every service lookup in this class goes through this locator, which is produced by
        /// starting the application above.
        /// </summary>
        private readonly ServiceLocator.ServiceLocator locator;

        public ProjectAndLayersTests()
        {
            // Starting here means each test body runs against an already started application with
            // no project open yet.
            locator = Host.Start(app);
        }

        private T Get<T>() => locator.GetService<T>();

        /// <summary>
        /// Each call opens a project in a new folder and makes it the current project; tests that
        /// call it twice rely on the switch from the first project to the second.
        /// </summary>
        private PerseusProject Open() => app.ProjectService.OpenProject(Host.NewFolder());

        /// <summary>
        /// Attaches a layer to the host tree and returns it with its own type, so a test can create
        /// and place a layer in one expression. With a null parent the layer goes into the
        /// project's root groups through an as-cast, so root entries must be LayerGroup instances;
        /// for any other Layer the cast yields null.
        /// </summary>
        private static T Add<T>(PerseusProject project, LayerGroup parent, T layer) where T : Layer
        {
            if (parent == null)
                project.LayerGroups.Add(layer as LayerGroup);
            else
                parent.Layers.Add(layer);
            return layer;
        }

        [Fact]
        public void LayerEvents_ArePassedOnToPluginsAsTheLayersAdapters()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            ImagePyramidLayer image = null;
            var seen = new List<string>();
            // Each handler appends a short text to seen, so the final assertion checks both which
            // events were raised and in what order.
            layers.LayerAdded += (s, e) => seen.Add("added " + e.Layer.DisplayName);
            // Records whether FindLayer still returns this same adapter while LayerBeingRemoved
            // runs; the expected True shows the layer is still in the tree at that point.
            layers.LayerBeingRemoved += (s, e) => seen.Add("removing " + e.Layer.DisplayName + " " + (layers.FindLayer(e.Layer.Guid) == e.Layer));
            // Records IsDestroyed at LayerRemoved time; the expected True shows the adapter is
            // already destroyed when this event is raised.
            layers.LayerRemoved += (s, e) => seen.Add("removed " + e.Layer.DisplayName + " " + e.Layer.IsDestroyed);
            layers.CurrentLayerChanged += (s, e) => seen.Add("current");
            // image is assigned only after this handler is attached; the lambda captures the
            // variable, so it reads the assigned layer when the event fires. Comparing with
            // FindLayer checks that the event carries the same adapter instance the service hands
            // out.
            layers.ChannelPropertyChanged += (s, e) => seen.Add(e.PropertyName + " " + (e.Layer == layers.FindLayer(image.Guid)));

            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            image = Add(project, group, new ImagePyramidLayer("I", false));
            // Setting the current layer on the project watcher is what produces the first
            // "current" entry.
            app.ProjectWatcher.CurrentLayer = image;
            // Renaming a channel definition of the image produces the "DisplayName True" entry
            // through ChannelPropertyChanged.
            image.ChannelDefinitions[0].DisplayName = "Renamed";
            // Deleting through the host project, not through the service, still raises the
            // service's removal events. The final "current" shows that deleting the current layer
            // also changes the current layer.
            project.DeleteLayer(image);

            Assert.Equal(new[] { "added G", "added I", "current", "DisplayName True", "removing I True", "removed I True", "current" }, seen);
        }

        [Fact]
        public void LayerLookups_FollowTheProjectTree()
        {
            var layers = Get<ILayersManagerService>();
            // With no project open yet the service reports no root groups.
            Assert.Empty(layers.GetRootLayerGroups());
            var project = Open();
            // Outer is hidden, so every layer below it, however deep, counts as being in a hidden
            // group; Other stays visible.
            var outer = Add(project, null, new LayerGroup { DisplayName = "Outer", Visible = false });
            var inner = Add(project, outer, new LayerGroup { DisplayName = "Inner" });
            var image = Add(project, inner, new ImagePyramidLayer("Image", false));
            var other = Add(project, null, new LayerGroup { DisplayName = "Other" });
            var otherInner = Add(project, other, new LayerGroup { DisplayName = "Other inner" });

            var imageAdapter = layers.FindLayer(image.Guid);
            Assert.IsAssignableFrom<IImageLayer>(imageAdapter);
            // A new CreateAdapter call and FindParent must return the very same object, so
            // adapters are expected to be one instance per host layer.
            Assert.Same(Adapters.CreateAdapter(inner), layers.FindParent(image.Guid));
            // The nearest ILayerGroup above Inner is Outer, and it is the same adapter that
            // FindLayer returns for Outer.
            Assert.Same(layers.FindLayer(outer.Guid), layers.FindNearestParentOfType<ILayerGroup>(inner.Guid));
            // There is no image layer anywhere above the image, so the typed search returns null.
            Assert.Null(layers.FindNearestParentOfType<IImageLayer>(image.Guid));
            // Inner itself is visible, but its parent Outer is hidden, so it still counts as in a
            // hidden group.
            Assert.True(layers.IsLayerInHiddenGroupLayer(layers.FindLayer(inner.Guid)));
            Assert.Same(layers.FindLayer(inner.Guid), layers.FindNearestLayerGroup(imageAdapter));
            Assert.True(layers.IsLayerInHiddenGroupLayer(imageAdapter));
            // Other inner sits under the visible Other, so the check is false.
            Assert.False(layers.IsLayerInHiddenGroupLayer(layers.FindLayer(otherInner.Guid)));
            Assert.Equal(new[] { "Outer", "Other" }, layers.GetRootLayerGroups().Select(g => g.DisplayName));
            // All layers come in pre-order: each group before its children, and the root groups in
            // the order they were added.
            Assert.Equal(new[] { "Outer", "Inner", "Image", "Other", "Other inner" }, layers.GetAllLayers().Select(l => l.DisplayName));
            // For an unknown Guid, FindLayer returns null while FindParent throws
            // ArgumentException.
            Assert.Null(layers.FindLayer(Guid.NewGuid()));
            Assert.Throws<ArgumentException>(() => layers.FindParent(Guid.NewGuid()));
        }

        // L5 needs WPF (its dispatch names WPF's Application): its private step is run.
        [Fact]
        public void MoveLayerForward_MovesWithinTheGroupAndRefusesPastTheEnd()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var first = Add(project, group, new ImagePyramidLayer("A", false));
            var last = Add(project, group, new ImagePyramidLayer("B", false));
            // Looked up by name among the non-public instance methods; the method is invoked with
            // host layers, not adapters.
            var forward = typeof(LayerManagerService).GetMethod("MoveLayerForwardInternal", BindingFlags.NonPublic | BindingFlags.Instance);

            // Moving A forward takes it one place toward the end of the group's list: A, B becomes
            // B, A.
            forward.Invoke(layers, new object[] { first });
            Assert.Equal(new Layer[] { last, first }, group.Layers);
            // A is now last, so a second forward move is refused. Reflection wraps the
            // InvalidOperationException in TargetInvocationException, which is why the inner
            // exception is checked.
            var error = Assert.Throws<TargetInvocationException>(() => forward.Invoke(layers, new object[] { first }));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            // The refused move leaves the order as it was.
            Assert.Equal(new Layer[] { last, first }, group.Layers);
        }

        [Fact]
        public void MoveLayer_RefusesARootGroupPastEitherEndAndKeepsIt()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            var first = Add(project, null, new LayerGroup { DisplayName = "A" });
            var last = Add(project, null, new LayerGroup { DisplayName = "B" });
            // Invokes a private method by name, asserts the reflection wrapper and returns the
            // inner exception so each call below can check its real type.
            Func<string, object[], Exception> move = (name, args) => Assert.Throws<TargetInvocationException>(() =>
                typeof(LayerManagerService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(layers, args)).InnerException;

            // The last root group cannot move forward, and the first cannot move back.
            Assert.IsType<InvalidOperationException>(move("MoveLayerForwardInternal", new object[] { last }));
            Assert.IsType<InvalidOperationException>(move("MoveLayerBackInternal", new object[] { first }));
            // MoveLayerInternal takes an adapter, null as the second argument and index 2, which
            // lies beyond positions 0 and 1 of the two root groups.
            Assert.IsType<InvalidOperationException>(move("MoveLayerInternal", new object[] { layers.FindLayer(first.Guid), null, 2 }));
            // None of the three refused moves changes the root group order.
            Assert.Equal(new[] { first, last }, project.LayerGroups);
        }

        [Fact]
        public void DeleteLayer_RemovesTheGroupWithItsLayersAndTheirHistograms()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var image = Add(project, group, new ImagePyramidLayer("I", false));
            // A histogram is created for the image's first channel before the deletion, so the
            // assertion at the end can tell whether it was dropped.
            var histogram = app.HistogramManager.GetOrCreateHistogram(image.ChannelDefinitions[0].Guid);
            var removed = new List<string>();
            layers.LayerRemoved += (s, e) => removed.Add(e.Layer.DisplayName);

            var adapter = layers.FindLayer(group.Guid);
            // The group is deleted through the service by its adapter, which takes its child layer
            // with it.
            layers.DeleteLayer(adapter);

            // The child is reported removed before its group: I, then G.
            Assert.Equal(new[] { "I", "G" }, removed);
            Assert.Empty(project.LayerGroups);
            Assert.True(adapter.IsDestroyed);
            // After the deletion GetOrCreateHistogram returns a different object for the same
            // channel Guid, which shows that the old histogram was removed.
            Assert.NotSame(histogram, app.HistogramManager.GetOrCreateHistogram(image.ChannelDefinitions[0].Guid));
        }

        [Fact]
        public void DeleteLayer_RefusesHolderPartsAndUnknownLayers()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var fiducial = Add(project, group, new HolderFiducialLayer { DisplayName = "F" });

            // A holder fiducial layer is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => layers.DeleteLayer(layers.FindLayer(fiducial.Guid)));
            project.DeleteLayer(group);
            // A layer already deleted through the project is refused; Assert.Throws matches the
            // exact type, so this expects the base Exception class itself.
            Assert.Throws<Exception>(() => layers.DeleteLayer(Adapters.CreateAdapter(group)));
        }

        [Fact]
        public void DeleteChannels_RemovesTheChannelsFromThePyramidAndTheLayer()
        {
            var layers = Get<ILayersManagerService>();
            var viewer = new Viewer();
            // A viewer is registered so the last assertion can check that drawing is not left
            // suspended after the deletion.
            Get<IViewerSuspendService>().SetViewer(viewer);
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var image = Add(project, group, new ImagePyramidLayer("I", false));
            // Adds channels 2 to 4, giving four channel definitions at indexes 0 to 3.
            for (int c = 2; c <= 4; c++)
                image.ChannelDefinitions.Add(new ChannelDefinition("Channel " + c));
            var channels = image.ChannelDefinitions.ToList();
            // The pyramid folder is the project folder joined with the layer's
            // ProjectFileSystemPath; each channel's images are placed in a subfolder named C plus
            // the channel index.
            var pyramid = Path.Combine(project.FileSystemLocation, image.ProjectFileSystemPath);
            // Writes 0.png into C0 to C3 with the text "Channel 1" to "Channel 4", so a file's
            // text reveals which channel it came from.
            for (int c = 0; c < 4; c++)
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(pyramid, "C" + c)).FullName, "0.png"), "Channel " + (c + 1));

            // Deletes the channels at indexes 0 and 2 in one call.
            layers.DeleteChannels(image.Guid, new[] { channels[0].Guid, channels[2].Guid });

            // Each remaining channel keeps its own image.
            Assert.Equal(new[] { channels[1], channels[3] }, image.ChannelDefinitions);
            // The remaining folders are renumbered: C0 now holds the former C1 ("Channel 2") and
            // C1 holds the former C3 ("Channel 4").
            Assert.Equal(new[] { "Channel 2", "Channel 4" }, new[] { "C0", "C1" }.Select(c => File.ReadAllText(Path.Combine(pyramid, c, "0.png"))));
            // Only two channel folders remain, so C2 and C3 are gone.
            Assert.Equal(2, Directory.GetDirectories(pyramid).Length);
            Assert.False(viewer.IsDrawingSuspended);
        }

        [Fact]
        public void DeleteChannels_RefusesAllChannelsUnknownChannelsAndLayersWithoutChannels()
        {
            var layers = Get<ILayersManagerService>();
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var image = Add(project, group, new ImagePyramidLayer("I", false));
            image.ChannelDefinitions.Add(new ChannelDefinition("Channel 2"));
            // The image now has two channels, and their Guids are captured before any deletion is
            // attempted.
            var channels = image.ChannelDefinitions.Select(c => c.Guid).ToList();

            // Deleting every channel of a layer is refused.
            Assert.Throws<InvalidOperationException>(() => layers.DeleteChannels(image.Guid, channels));
            // An unknown channel Guid and a group, which has no channels, are both refused with
            // InvalidOperationException; an unknown layer Guid gives ArgumentException instead.
            Assert.Throws<InvalidOperationException>(() => layers.DeleteChannel(image.Guid, Guid.NewGuid()));
            Assert.Throws<InvalidOperationException>(() => layers.DeleteChannel(group.Guid, channels[0]));
            Assert.Throws<ArgumentException>(() => layers.DeleteChannel(Guid.NewGuid(), channels[0]));
            // None of the refused calls removed a channel.
            Assert.Equal(2, image.ChannelDefinitions.Count);
        }

        [Fact]
        public void SuspendDrawing_ResumesWhenTheLastSuspensionEnds()
        {
            var service = Get<IViewerSuspendService>();
            // With no viewer set, SuspendDrawing returns null instead of a handle.
            Assert.Null(service.SuspendDrawing("no viewer"));
            var viewer = new Viewer();
            service.SetViewer(viewer);

            var first = service.SuspendDrawing("first");
            var second = service.SuspendDrawing("second");
            // Disposing the first handle twice must not count as ending the second suspension, so
            // drawing stays suspended until the second handle is disposed.
            first.Dispose();
            first.Dispose();
            Assert.True(viewer.IsDrawingSuspended);
            second.Dispose();
            Assert.False(viewer.IsDrawingSuspended);
        }

        [Fact]
        public void ProjectManager_FollowsTheCurrentProjectAndTheHistory()
        {
            var manager = Get<IProjectManagerService>();
            var changed = new List<IProject>();
            var postChanged = new List<IProject>();
            manager.CurrentProjectChanged += (s, e) => changed.Add(e.Project);
            manager.CurrentProjectPostChanged += (s, e) => postChanged.Add(e.Project);

            var first = Open();
            var second = Open();
            // Reopening the first folder gives a project with the first project's Guid.
            var firstAgain = app.ProjectService.OpenProject(first.FileSystemLocation);

            Assert.Equal(first.Guid, firstAgain.Guid);
            // CurrentProjectChanged is raised for every open, including the reopen, so the first
            // Guid appears twice.
            Assert.Equal(new[] { first.Guid, second.Guid, first.Guid }, changed.Select(p => p.Guid));
            // CurrentProjectPostChanged carries the same projects in the same order.
            Assert.Equal(changed, postChanged);
            Assert.Same(manager.CurrentProject, changed.Last());
            // The manager lists each folder once: the reopened folder does not appear a second
            // time, and it stays ahead of the second one.
            Assert.Equal(new[] { firstAgain.FileSystemLocation, second.FileSystemLocation }, manager.Projects.Select(p => p.FileSystemLocation));
            Assert.Equal(second.DisplayName, manager.Projects[1].DisplayName);
        }

        [Fact]
        public void ProjectManager_ListsEachProjectOfTheHistoryOnce()
        {
            // Two history entries share one Guid; the manager lists only the first, "Known".
            var info = new ProjectInfo(Guid.NewGuid(), "Known") { FileSystemLocation = "/known" };
            app.ProjectHistory.Projects.Add(info);
            app.ProjectHistory.Projects.Add(new ProjectInfo(info.Guid, "Known again"));

            var manager = Get<IProjectManagerService>();
            Assert.Equal(new[] { "Known" }, manager.Projects.Select(p => p.DisplayName));
            // Removing the listed entry empties the manager, even though the "Known again" entry
            // with the same Guid is still in the history.
            app.ProjectHistory.Projects.Remove(info);
            Assert.Empty(manager.Projects);
        }

        [Fact]
        public void ProjectManager_KeepsMovedAndReplacedProjectsAndEmptiesWithTheHistory()
        {
            var manager = Get<IProjectManagerService>();
            var history = app.ProjectHistory.Projects;
            history.Add(new ProjectInfo(Guid.NewGuid(), "A"));
            history.Add(new ProjectInfo(Guid.NewGuid(), "B"));
            // Move(1, 0) puts B first, so history[1] is A, which is then replaced by an entry with
            // the same Guid and a new name.
            history.Move(1, 0);
            history[1] = new ProjectInfo(history[1].Guid, "A renamed");
            // The names are sorted before comparing, so only the rename is checked, not the order
            // after the move.
            Assert.Equal(new[] { "A renamed", "B" }, manager.Projects.Select(p => p.DisplayName).OrderBy(n => n));
            history.Clear();
            Assert.Empty(manager.Projects);
        }

        [Fact]
        public void ProjectLog_FollowsTheCurrentProject()
        {
            var logging = Get<ILoggingService>();
            var first = Open();
            // Each message is logged while a different project is current, so each should land
            // only in that project's NewProjectLog.log.
            logging.LogInfo("in first", Originator.Application);
            var second = Open();
            logging.LogInfo("in second", Originator.Application);
            // The project log is turned off before both log files are read.
            logging.DisableProjectLog();

            Assert.Contains("in first", File.ReadAllText(Path.Combine(first.FileSystemLocation, "NewProjectLog.log")));
            var secondLog = File.ReadAllText(Path.Combine(second.FileSystemLocation, "NewProjectLog.log"));
            Assert.Contains("in second", secondLog);
            // The second project's log must not contain the message logged while the first project
            // was current.
            Assert.DoesNotContain("in first", secondLog);
        }

        [Fact]
        public void AutoSave_SavesTheCurrentProjectAtTheConfiguredInterval()
        {
            var project = Open();
            var file = Path.Combine(project.FileSystemLocation, PerseusProject.ProjectFileName);
            // The project file is removed so that its reappearance can only come from an
            // auto-save.
            File.Delete(file);
            // The service is only resolved here, and no save call is made; the loop polls up to 50
            // times at 100 ms, about five seconds, and the service is disposed on leaving the
            // block.
            using (var autoSave = Get<IProjectAutoSaveService>())
            {
                for (int i = 0; i < 50 && !File.Exists(file); i++)
                    Thread.Sleep(100);
            }
            Assert.True(File.Exists(file));
        }

        /// <summary>
        /// An ITimer whose Running flag records Start, Stop and Dispose, and whose Fire raises
        /// Elapsed on demand, so the test sets exactly when auto-save runs.
        /// </summary>
        private class ManualTimer : ITimer
        {
            public bool Running;
            public bool AutoReset { get; set; }
            public bool Enabled { get; set; }
            public event ElapsedEventHandler Elapsed;
            public void Start() => Running = true;
            public void Stop() => Running = false;
            public void Dispose() => Running = false;
            /// <summary>
            /// Raises Elapsed with null event arguments, so the handler is exercised without a real
            /// elapsed time.
            /// </summary>
            public void Fire() => Elapsed?.Invoke(this, null);
        }

        [Fact]
        public void AutoSave_WaitsForEverySuspensionAndLogsAFailedSave()
        {
            var project = Open();
            var timer = new ManualTimer();
            // The service is built directly on the manual timer rather than taken from the
            // locator.
            var autoSave = new ProjectAutoSaveService(timer);
            var first = autoSave.SuspendProjectAutoSave("first");
            var second = autoSave.SuspendProjectAutoSave("second");
            // With two suspensions active, ending one leaves the timer stopped; only ending the
            // second starts it.
            first.Dispose();
            Assert.False(timer.Running);
            second.Dispose();
            Assert.True(timer.Running);

            // Removing the project folder makes the next save fail.
            Directory.Delete(project.FileSystemLocation, true);
            timer.Fire();
            // The failed save is expected in Maps3.Infra.log under the logging service's log
            // folder, and Fire must return without an exception.
            var log = File.ReadAllText(Path.Combine(Get<ILoggingService>().LogLocation, "Maps3.Infra.log"));
            Assert.Contains("Project auto-save failed", log);

            // The service is disposed while a suspension is still active; ending that suspension
            // afterwards must not start the timer again.
            var third = autoSave.SuspendProjectAutoSave("third");
            autoSave.Dispose();
            third.Dispose();
            Assert.False(timer.Running);
        }

        [Fact]
        public void ConfigurationProvider_StoresSettingsProjectAndLayerData()
        {
            var provider = Get<IConfigurationProvider>();
            var plugin = Guid.NewGuid();
            // The per-version folder is the application data folder joined with "1.0", and it
            // already exists.
            Assert.Equal(Path.Combine(app.ConfigurationService.AppDataDir, "1.0"), provider.CurrentVersionAppDataFullPath);
            Assert.Equal(app.ConfigurationService.AppDataFullPath, provider.AppDataFullPath);
            Assert.True(Directory.Exists(provider.CurrentVersionAppDataFullPath));
            // A plug-in with no stored settings gets null.
            Assert.Null(provider.GetSettings<string[]>(plugin));
            provider.StoreSettings(plugin, new[] { "a", "b" });
            Assert.Equal(new[] { "a", "b" }, provider.GetSettings<string[]>(plugin));

            var named = Guid.NewGuid();
            // Registering a name makes the settings file take that name: Named.data in the
            // per-version folder.
            provider.Register(named, "Named");
            provider.StoreSettings(named, new[] { "n" });
            Assert.True(File.Exists(Path.Combine(provider.CurrentVersionAppDataFullPath, "Named.data")));

            // A plug-in project folder cannot be given while no project is open.
            Assert.Throws<NoProjectException>(() => provider.GetPluginProjectFolder(plugin));
            var project = Open();
            var data = Guid.NewGuid();
            provider.StoreProjectData(plugin, data, new[] { "p" });
            // Project data is stored as PluginData, then the plug-in Guid, then the data Guid plus
            // ".data", inside the project folder.
            Assert.True(File.Exists(Path.Combine(project.FileSystemLocation, "PluginData", plugin.ToString(), data + ".data")));
            Assert.Equal(new[] { "p" }, provider.GetProjectData<string[]>(plugin, data));
            // Reading data that was never stored gives null.
            Assert.Null(provider.GetProjectData<string[]>(plugin, Guid.NewGuid()));

            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var layer = Get<ILayersManagerService>().FindLayer(group.Guid);
            // Layer data goes from null to stored and back to null after DeleteLayerData; the
            // third argument is passed as null in every read.
            Assert.Null(provider.GetLayerData<string[]>(plugin, layer, null));
            provider.StoreLayerData(plugin, layer, new[] { "l" });
            Assert.Equal(new[] { "l" }, provider.GetLayerData<string[]>(plugin, layer, null));
            provider.DeleteLayerData(plugin, layer);
            Assert.Null(provider.GetLayerData<string[]>(plugin, layer, null));
        }

        [Fact]
        public void DataStorage_StoresFilesAndFoldersUnderTheLayersMetadata()
        {
            var storage = Get<IDataStorageService>();
            var source = Path.Combine(Host.NewFolder(), "a.txt");
            File.WriteAllText(source, "data");
            // Storing a file needs an open project.
            Assert.Throws<NoProjectException>(() => storage.StoreFile(source));
            var project = Open();
            var stored = new List<IDataStoreResult>();
            // The handler locks the list and the test waits up to ten seconds for two signals, so
            // the check holds whichever thread raises DataStored and whenever it does.
            var storedEvent = new CountdownEvent(2);
            storage.DataStored += (s, e) => { lock (stored) stored.Add(e.Value); storedEvent.Signal(); };

            var first = storage.StoreFile(source);
            var second = storage.StoreFile(source);
            Assert.Equal(Path.Combine("Metadata", "StoredData", "a.txt"), first.PathInProject);
            // Storing the same name again adds "(1)" before the extension instead of overwriting.
            Assert.Equal(Path.Combine("Metadata", "StoredData", "a(1).txt"), second.PathInProject);
            // FullPath is the project folder joined with PathInProject.
            Assert.Equal(Path.Combine(project.FileSystemLocation, second.PathInProject), second.FullPath);
            // A file stored without a layer has no Layer.
            Assert.Null(first.Layer);
            Assert.True(storedEvent.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(2, stored.Count);

            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var forLayer = storage.StoreFileForLayer(source, group.Guid);
            // A file stored for a layer carries the same adapter that FindLayer returns for that
            // layer.
            Assert.Same(Get<ILayersManagerService>().FindLayer(group.Guid), forLayer.Layer);
            Assert.True(storage.FileExistsInMetadata("a.txt", group.Guid));
            // Storing a folder copies its contents, so the source's a.txt is found inside the
            // stored folder.
            var folder = storage.StoreFolderForLayer(Path.GetDirectoryName(source), group.Guid);
            Assert.True(File.Exists(Path.Combine(folder.FullPath, "a.txt")));
            // Deleting the file stored for the layer returns true and removes it from disk.
            Assert.True(storage.DeleteFileFromLayer(group.Guid, forLayer.PathInProject));
            Assert.False(File.Exists(forLayer.FullPath));
            // Guid.Empty with the path of a file stored without a layer returns false.
            Assert.False(storage.DeleteFileFromLayer(Guid.Empty, first.PathInProject));
            // An unknown layer Guid is refused with LayerNotFoundException.
            Assert.Throws<LayerNotFoundException>(() => storage.StoreFileForLayer(source, Guid.NewGuid()));
        }

        [Fact]
        public void InfoService_RecordsTheProjectsItSees()
        {
            var info = Get<IInfoService>();
            var project = Open();
            Add(project, null, new LayerGroup { DisplayName = "G" });

            // A project holding only a group has no tile layer info, and an unknown tile layer has
            // no project info.
            Assert.Empty(info.GetTileLayersInfo(new ProjectInfo(project.Guid, project.DisplayName)));
            Assert.Null(info.GetProjectInfo(new Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures.TileLayerInfo(Guid.NewGuid(), "unknown")));
        }

        [Fact]
        public void JobTasks_TrackEachLayersTasksAndTheirRunningState()
        {
            var service = Get<IJobTaskService>();
            var handler = Get<IJobTaskServiceHandler>();
            // One object serves both as the job task service and as its handler.
            Assert.Same(service, handler);
            var project = Open();
            var group = Add(project, null, new LayerGroup { DisplayName = "G" });
            var layer = Get<ILayersManagerService>().FindLayer(group.Guid);
            var changes = new List<Guid>();
            var running = new List<bool>();
            handler.JobTaskCollectionChanged += (s, e) => changes.Add(e.LayerGuid);
            handler.JobTaskStateChanged += (s, e) => running.Add(e.TasksRunning);

            var task = service.CreateTask();
            var progressChanges = 0;
            task.ProgressChanged += (s, e) => progressChanges++;
            // The second value differs by only 1e-9, and the final count of one shows that it
            // raised no ProgressChanged.
            task.Progress = 0.5;
            task.Progress = 0.5 + 1e-9;
            service.AddBackgroundLayerTask(layer, task);
            // The handler accepts the host group, not only its adapter, and returns the task added
            // for it.
            Assert.Equal(new[] { task }, handler.GetBackgroundLayerTasks(group));
            // Running, then Idle, is reported as TasksRunning true, then false.
            task.State = JobState.Running;
            task.State = JobState.Idle;

            // Opening another project clears the layer tasks; the change is reported with
            // Guid.Empty after the earlier report for the group.
            Open();
            Assert.Empty(service.GetBackgroundLayerTasks(layer));
            Assert.Equal(new[] { group.Guid, Guid.Empty }, changes);
            Assert.Equal(new[] { true, false }, running);
            Assert.Equal(1, progressChanges);
        }
    }
}
