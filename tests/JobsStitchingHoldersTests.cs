/*
 * Checks the job engine and job manager bases, the stitching, tile layer creation, validation and
 * sync services, the holder services and the focal reference plane. Each test gets a new
 * PerseusApplication on a fresh folder and a new AcquisitionJobDirector, both handed to
 * Host.Start, because xUnit creates a new instance of the class per test. Most tests drive the
 * host side through the application's managers (project, stitching, validation, plug-in container,
 * dialogs) and check that the plug-in-facing services pass on the same events and data. Nested
 * classes stand in for plug-in parts: an engine that runs a delegate, a manager for a serialisable
 * job, and a holder provider that keeps definitions as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Plugins.Data.Job;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.JobEngine;
using Maps.Plugins.Services.Stitching;
using Maps.Plugins.Services.TileLayerSyncService;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;
using Xunit;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;
using Matrix = System.Windows.Media.Matrix;

namespace Maps.Plugins.Services.Tests
{
    public class JobsStitchingHoldersTests
    {
        /// <summary>
        /// Field initialisers run before the constructor, so the application and director exist
        /// when Host.Start receives them.
        /// </summary>
        private readonly PerseusApplication app = new PerseusApplication(Host.NewFolder());
        private readonly AcquisitionJobDirector director = new AcquisitionJobDirector();
        private readonly ServiceLocator.ServiceLocator locator;

        public JobsStitchingHoldersTests()
        {
            locator = Host.Start(app, director);
        }

        private T Get<T>() => locator.GetService<T>();

        private static BaseTypes.Length M(double meters) => BaseTypes.Length.FromMeters(meters);

        /// <summary>
        /// Builds a position with no third coordinate; leaving r out leaves the angle unset rather
        /// than zero, which the focal plane tests rely on.
        /// </summary>
        private static BaseTypes.Position At(double x, double y, double? r = null) =>
            new BaseTypes.Position(M(x), M(y), null, r.HasValue ? BaseTypes.Angle.FromDegrees(r.Value) : (BaseTypes.Angle?)null);

        // A plug-in's job and engine: the work is given by the test.
        private class TestJob : JobBase
        {
        }

        /// <summary>
        /// An engine whose acquisition just runs the Work delegate; SetProgress and Warn open the
        /// protected progress setter and the warning call to the tests.
        /// </summary>
        private class TestEngine : JobEngineBase
        {
            public Action<TestEngine> Work = e => { };
            public override Guid EngineGuid { get; } = Guid.NewGuid();
            public override bool CanServeJob(IJob job) => job is TestJob;
            public override bool UsesMicroscope => false;
            public override bool SupportsStop => false;
            /// <summary>
            /// Prerequisites always pass, with no callback.
            /// </summary>
            public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> tupleCallback) { tupleCallback = null; return true; }
            protected override void AcquireCurrentJob() => Work(this);
            public void SetProgress(double value) => Progress = value;
            public bool Warn(string message) { OnWarning(message, out var canContinue); return canContinue; }
        }

        [Fact]
        public void JobEngine_RunsTheJobOnAWorkerAndMirrorsItsStateAndProgress()
        {
            var engine = new TestEngine();
            var job = new TestJob();
            var seen = new List<string>();
            var done = new ManualResetEventSlim();
            // From inside the work, both the engine and the job already report Running, and
            // progress set on the engine shows up on the job.
            engine.Work = e => { seen.Add("working " + e.State + " " + job.JobState); e.SetProgress(0.5); seen.Add("progress " + job.Progress); };
            // When Completed is raised the engine is back to Ready, with progress at 1.
            engine.Completed += (s, e) => { seen.Add("completed " + engine.State + " " + engine.Progress); done.Set(); };

            // A job the engine cannot serve is refused with ArgumentException before anything
            // runs.
            Assert.Throws<ArgumentException>(() => engine.Start(new Mock()));
            engine.Start(job);
            // The job runs on a worker thread, so the test waits for Completed before checking.
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(new[] { "working Running Running", "progress 0.5", "completed Ready 1" }, seen);
            Assert.Equal(JobState.Completed, job.JobState);
            Assert.Equal(1, job.Progress);
            Assert.Equal("Job done", engine.CurrentActivityDescription);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JobEngine_AJobStartedOnceTheEngineIsReadyKeepsItsUpdates(bool onStateChanged)
        {
            var engine = new TestEngine();
            var first = new TestJob();
            var next = new TestJob();
            var done = new CountdownEvent(2);
            // Starts the next job from inside the first job's Completed or StateChanged
            // notification, according to the theory case.
            EventHandler startNext = (s, e) =>
            {
                // The handler also runs for other transitions and for the next job, so it acts
                // only once the first job has left the engine Ready.
                if (engine.CurrentJob != first || engine.State != JobState.Ready) return;
                // Work is replaced before Start so the next job is a 200 ms sleep.
                engine.Work = en => Thread.Sleep(200);
                engine.Start(next);
            };
            if (onStateChanged) engine.StateChanged += startNext; else engine.Completed += startNext;
            engine.Completed += (s, e) => done.Signal();
            engine.Start(first);
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            // Both jobs must end Completed with progress 1, even though the second was started
            // from inside the first one's notification.
            Assert.Equal((JobState.Completed, 1.0), (first.JobState, first.Progress));
            Assert.Equal((JobState.Completed, 1.0), (next.JobState, next.Progress));
        }

        /// <summary>
        /// A job of a type the engine cannot serve.
        /// </summary>
        private class Mock : IJob
        {
            public Guid Guid => Guid.Empty;
        }

        [Fact]
        public void JobEngine_ReportsAnErrorWhileRunningAndLeavesTheJobReady_WarningsStopOnlyWhenAHandlerSaysSo()
        {
            var engine = new TestEngine();
            var job = new TestJob();
            var done = new ManualResetEventSlim();
            JobState stateAtError = JobState.Idle;
            engine.Work = e => throw new InvalidOperationException("broken");
            // The error is raised while the engine still reports Running.
            engine.Error += (s, e) => { stateAtError = engine.State; Assert.Equal("broken", e.Exception.Message); };
            engine.StateChanged += (s, e) => { if (engine.State == JobState.Ready) done.Set(); };
            engine.Start(job);
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(JobState.Running, stateAtError);
            // A failed job is left Ready rather than Completed.
            Assert.Equal(JobState.Ready, job.JobState);
            Assert.Equal("Job error", engine.CurrentActivityDescription);

            // With no Warning handler attached, a warning lets the work go on.
            Assert.True(engine.Warn("no one listens"));
            // The handler stops the work only for the message "stop".
            engine.Warning += (s, e) => e.CanContinue = e.Message != "stop";
            Assert.True(engine.Warn("go on"));
            Assert.False(engine.Warn("stop"));
        }

        [DataContract]
        public class StoredJob : IPersistableJob, IDisposable
        {
            [DataMember] public Guid Guid { get; set; } = Guid.NewGuid();
            [DataMember] public string Name { get; set; }
            /// <summary>
            /// Not data members, so a loaded copy starts with both false until InitializeJob runs.
            /// </summary>
            public bool Initialized, Disposed;
            public void Dispose() => Disposed = true;
        }

        private class StoredJobManager : JobManagerBase<StoredJob>
        {
            public StoredJobManager(IConfigurationProvider provider) : base(Guid.NewGuid(), provider) { }
            /// <summary>
            /// Marks each job it initialises, which shows the manager ran it on load.
            /// </summary>
            public override StoredJob InitializeJob(StoredJob job) { job.Initialized = true; return job; }
        }

        [Fact]
        public void JobManager_SavesLoadsAndRemovesJobsInTheProject()
        {
            // The manager keeps its jobs in the current project, so a project is opened first.
            app.ProjectService.OpenProject(Host.NewFolder());
            var manager = new StoredJobManager(Get<IConfigurationProvider>());
            var job = new StoredJob { Name = "tiles" };
            // CanServe is false for a job that is not a StoredJob.
            Assert.False(manager.CanServe(new TestJob()));
            Assert.Null(manager.LoadJob(job.Guid));

            manager.SaveJob(job);
            var loaded = (StoredJob)manager.LoadJob(job.Guid);
            // A load gives a new, initialised instance carrying the saved name and GUID.
            Assert.True(loaded.Initialized && loaded.Name == "tiles" && loaded.Guid == job.Guid && loaded != job);

            manager.DisposeJob(loaded);
            Assert.True(loaded.Disposed);
            // DisposeJob disposes only that instance; the stored job can still be loaded.
            Assert.NotNull(manager.LoadJob(job.Guid));
            // RemoveJob disposes the job and deletes it, so it can no longer be loaded.
            manager.RemoveJob(job);
            Assert.True(job.Disposed);
            Assert.Null(manager.LoadJob(job.Guid));
        }

        private class SingleJob : ISingleAcquisitionJob
        {
            public Guid Guid { get; } = Guid.NewGuid();
            public Guid TileLayerGuid { get; set; }
        }

        /// <summary>
        /// Marks a completed job as a tile preview.
        /// </summary>
        private class PreviewJob : SingleJob, ITilePreviewJob
        {
        }

        [Fact]
        public void Stitching_PassesTheHostsEventsOnAndLeavesAutoStitchToTheSettings()
        {
            var stitching = Get<IStitchingService>();
            var states = new List<StitchingState>();
            StitchingCompletedEventArgs completed = null;
            stitching.StitchingStateChanged += (s, e) => states.Add(e.StitchingState);
            stitching.StitchingCompleted += (s, e) => completed = e;
            var tiles = new TileLayer("Tiles");
            var image = new ImagePyramidLayer("Tiles (stitched)", false);
            // Events raised on the host's stitch manager reach the service's subscribers with the
            // same state, layers and file name.
            app.StitchManager.OnStateChanged(StitchingState.Stitching);
            app.StitchManager.OnStitchingCompleted(tiles, image, "out.tif");
            Assert.Equal(StitchingState.Stitching, states.Single());
            Assert.True(completed.SourceTileLayer == tiles && completed.OutputImageLayer == image && completed.OutputFileName == "out.tif");

            // Auto-stitch: each case below stops before queueing (queueing itself needs the plug-in tile layer).
            var project = app.ProjectService.OpenProject(Host.NewFolder());
            var group = new LayerGroup { DisplayName = "G" };
            group.Layers.Add(tiles);
            project.LayerGroups.Add(group);
            // The cast to the concrete settings lets the test switch Autostitch and the preset.
            var settings = (StitchingSettings)app.ConfigurationService.GetSettings<IStitchingSettings>();
            // This completion comes before Autostitch is set to true.
            director.Complete(new SingleJob { TileLayerGuid = tiles.Guid });
            settings.Autostitch = true;
            director.Complete(new PreviewJob { TileLayerGuid = tiles.Guid });
            director.Complete(new SingleJob { TileLayerGuid = Guid.NewGuid() }); // a deleted layer
            // A custom preset is checked with Autostitch on.
            settings.StitchingPreset = StitchingPreset.Custom;
            director.Complete(new SingleJob { TileLayerGuid = tiles.Guid });
            settings.StitchingPreset = StitchingPreset.Default;
            // The layer opts out even though the settings allow auto-stitch.
            tiles.DisableAutoStitching = true;
            director.Complete(new SingleJob { TileLayerGuid = tiles.Guid });
            // None of the five completions queued a processing job.
            Assert.Empty(app.ProcessingJobDirector.Queue);
        }

        [Fact]
        public void StitchingResult_ListsOnlyTilesWithAPosition()
        {
            // Two columns in one row, so there are just two tiles.
            var layer = new TileLayer("T") { Columns = 2, Rows = 1 };
            var store = app.StitchManager.GetStitchingDataStore(layer, null, true);
            // Only the second tile gets an aligned position.
            store.TileSet.Tiles[1, 0].PositioningDetails = new TilePositioningDetails { AlignedPosition = new PointF(900, 3) };
            var result = new StitchingResult(store);
            // A tile without positioning details gives no stitched tile info.
            Assert.Null(result.GetStitchedTileInfo(0, 0));
            // Tiles is indexed [1, 0] while GetStitchedTileInfo takes (0, 1) for that same tile:
            // the two use the opposite order of arguments.
            var info = result.GetStitchedTileInfo(0, 1);
            Assert.Equal(new PointF(900, 3), info.StitchedPosition);
        }

        /// <summary>
        /// A tile layer manager that serves and supports stitching on any layer and copies and
        /// exports nothing.
        /// </summary>
        private class Manager : ITileLayerManager
        {
            public Guid PluginGuid { get; } = Guid.NewGuid();
            public bool IsStitchingSupported(ITileLayer tileLayer) => true;
            public bool OnCopyGrid(ITileLayer source, ITileLayer target) => false;
            public bool CanServe(ITileLayer tileLayer) => true;
            public bool CanBeExported(ITileLayer tileLayer) => false;
            public void OnExportLayer(ITileLayer sourceLayer, ITileLayer exportedLayer, IConfigurationProvider configurationProvider) { }
        }

        [Fact]
        public void TileLayerCreation_RoutesToTheHandlerOfThePlugin()
        {
            var creation = Get<ITileLayerCreationService>();
            var manager = new Manager();
            var parameters = new TileLayerCreationParameters(At(0, 0), false) { TileLayerManager = manager };
            // With no create handler for the manager's plug-in, creation throws an Exception with
            // this message.
            Assert.Equal("Missing tile set creation action", Assert.Throws<Exception>(() => creation.CreateTileLayer(parameters)).Message);

            var calls = new List<string>();
            creation.RegisterTileCreateHandler(manager.PluginGuid, p => { calls.Add("first"); return null; });
            // A second registration for the same plug-in replaces the first, so only this handler
            // runs; it receives the very same parameters object.
            creation.RegisterTileCreateHandler(manager.PluginGuid, p => { calls.Add("create " + (p == parameters)); return null; });
            creation.CreateTileLayer(parameters);

            var copier = Guid.NewGuid();
            // Copy handlers are kept apart from create handlers, so a plug-in with only a create
            // handler cannot copy.
            Assert.Throws<Exception>(() => creation.CreateCopyOfTileLayer(new TileCopyParameters(manager.PluginGuid), null));
            creation.RegisterTileCopyHandler(copier, (p, l) => { calls.Add("copy"); return null; });
            // The GUID in the copy parameters picks the copy handler.
            creation.CreateCopyOfTileLayer(new TileCopyParameters(copier), null);
            Assert.Equal(new[] { "create True", "copy" }, calls);
        }

        [Fact]
        public void TileLayerValidation_GivesTheManagersErrorsAndTellsOfChanges()
        {
            var validation = Get<ITileLayerValidationService>();
            var layer = Guid.NewGuid();
            var changes = 0;
            validation.ValidationChanged += (s, e) => changes++;
            // A layer with no errors set gives null, not an empty list.
            Assert.Null(validation.GetErrors(layer));
            // Setting errors on the host's validation manager raises ValidationChanged once.
            app.TileLayerValidationManager.SetErrors(layer, new[] { new ValidationError("overlap too small") });
            Assert.Equal(1, changes);
            // The service hands back the manager's own list instance.
            Assert.Same(app.TileLayerValidationManager.ErrorsByTilesets[layer], validation.GetErrors(layer));
            Assert.Equal("overlap too small", validation.GetErrors(layer).Single().Message);
        }

        private class Synchronizer : BaseTileLayerCollectionSynchronizer
        {
            private readonly Guid guid;
            public Synchronizer(Guid pluginGuid) { guid = pluginGuid; }
            public override Guid pluginGuid => guid;
            /// <summary>
            /// Looks into the protected collection of sync groups.
            /// </summary>
            public bool HasGroup(Guid id) => LayerSyncCollections.ContainsKey(id);
        }

        [Fact]
        public void TileLayerSync_OneSynchronizerPerPlugin_GroupsAreDroppedWithTheProject()
        {
            var sync = Get<ITileLayerCollectionSyncService>();
            using (var synchronizer = new Synchronizer(Guid.Empty))
            {
                sync.RegisterLayerCollectionSynchronizer(synchronizer);
                // A second synchroniser for the same plug-in GUID is refused with
                // InvalidEnumArgumentException.
                Assert.Throws<InvalidEnumArgumentException>(() => sync.RegisterLayerCollectionSynchronizer(new Synchronizer(Guid.Empty)));
                // An empty list names no plug-in, so it goes to the synchronizer registered under Guid.Empty.
                var group = sync.SyncLayers(new List<ITileLayer>());
                Assert.True(synchronizer.HasGroup(group));
                // Opening another project drops the sync groups, so adding to the old group fails.
                app.ProjectService.OpenProject(Host.NewFolder());
                Assert.Equal("desired synchronizer group doesn't exist", Assert.Throws<Exception>(() => synchronizer.AddLayerToSyncCollection(group, null)).Message);
            }
        }

        private class Definition : IHolderDefinition
        {
            public string Text;
        }

        // A holder plug-in: keeps a definition as text, in a folder or a stream.
        private class Provider : IHolderProvider, IHolderAcquisition
        {
            public Guid PluginGuid { get; } = Guid.NewGuid();
            /// <summary>
            /// Makes both readers throw, to drive the services' error paths.
            /// </summary>
            public bool FailReading;
            public IEnumerable<string> Files;

            /// <summary>
            /// Reads name.txt from the folder and gives null when that file does not exist.
            /// </summary>
            public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string storagePath)
            {
                if (FailReading)
                    throw new IOException("unreadable");
                var file = Path.Combine(storagePath, holderInfo.Name + ".txt");
                return File.Exists(file) ? new Definition { Text = File.ReadAllText(file) } : null;
            }

            /// <summary>
            /// The reader is not disposed, which leaves the stream open for the caller; text
            /// without the def: prefix throws InvalidDataException.
            /// </summary>
            public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream)
            {
                var text = new StreamReader(stream).ReadToEnd();
                if (FailReading || !text.StartsWith("def:"))
                    throw new InvalidDataException("not a definition");
                return new Definition { Text = text.Substring(4) };
            }

            /// <summary>
            /// Appends a plus sign on each save to a folder, so the number of plus signs in the
            /// text counts folder saves.
            /// </summary>
            public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, string storagePath) =>
                File.WriteAllText(Path.Combine(storagePath, holderInfo.Name + ".txt"), ((Definition)holderDefinition).Text + "+");

            public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, Stream stream)
            {
                // Flushed but not disposed, since disposing the writer would close the caller's
                // stream.
                var writer = new StreamWriter(stream);
                writer.Write("def:" + ((Definition)holderDefinition).Text);
                writer.Flush();
            }

            /// <summary>
            /// Null when Files was never set.
            /// </summary>
            public IEnumerable<string> GetHolderDefinitionFiles() => Files;
        }

        private class SampleArea : ISampleAreaDefinition
        {
            public BaseTypes.Position Location { get; set; }
            public BaseTypes.Length Width { get; set; }
            public BaseTypes.Length Height { get; set; }
            public bool IsCircular { get; set; }
            public BaseTypes.Position Center { get; set; }
        }

        [Fact]
        public void Holder_FollowsTheProjectsHolderAndMapsSampleAreasToTheStage()
        {
            var holders = Get<IHolderService>();
            var provider = new Provider();
            // The one provider object serves as both the current holder provider and the current
            // holder acquisition.
            app.PluginContainer.Plugins.Add(provider);
            Assert.Same(provider, holders.CurrentHolderProvider);
            Assert.Same(provider, holders.CurrentHolderAcquisition);
            var area = new SampleArea { Location = At(0.001, 0.004), Width = M(0.002), Height = M(0.001) };
            // With no holder yet, no stage region can be worked out.
            Assert.Throws<InvalidOperationException>(() => holders.CalculateSampleAreaStageRegion(area, BaseTypes.Angle.FromDegrees(0)));

            var events = new List<string>();
            holders.CurrentHolderChanged += (s, e) => events.Add("holder");
            holders.CurrentHolderInitializedChanged += (s, e) => events.Add("initialized " + holders.CurrentHolderInitialized);
            var project = app.ProjectService.OpenProject(Host.NewFolder());
            var transform = Matrix.Identity;
            transform.Rotate(30);
            transform.Translate(0.01, 0.02);
            var holder = new HolderLayer { DisplayName = "Cartridge", HolderTransform = transform };
            Assert.False(holders.CurrentHolderInitialized);
            project.Holder = holder;
            // Renaming the holder raises no event, while marking it initialised does.
            holder.DisplayName = "Renamed";
            holder.Initialized = true;
            // Opening another project clears the holder and raises the holder event again.
            app.ProjectService.OpenProject(Host.NewFolder());
            Assert.Equal(new[] { "holder", "initialized True", "holder" }, events);
            Assert.Null(holders.CurrentHolder);
            app.ProjectService.CurrentProject.Holder = holder;
            Assert.Same(holder, holders.CurrentHolder);
            // The holder-to-stage transformation is the holder's own transform.
            Assert.Equal(transform, holders.HolderToStageTransformation);

            // The holder is turned 30 degrees on the stage and the stage 10 more: the area keeps its size,
            // centred where the holder puts its centre, turned 20 degrees against the stage.
            var stage = transform;
            // Matrix is a struct, so this rotates a copy and leaves transform as it was.
            stage.Rotate(10);
            // Centre of the area: x = 0.001 + 0.002 / 2 = 0.002 and y = 0.004 - 0.001 / 2 =
            // 0.0035, so the height runs down from Location.
            var centre = stage.Transform(new System.Windows.Point(0.002, 0.0035));
            var region = holders.CalculateSampleAreaStageRegion(area, BaseTypes.Angle.FromDegrees(10));
            Assert.Equal(centre.X, region.X.Meters, 9);
            Assert.Equal(centre.Y, region.Y.Meters, 9);
            Assert.Equal(0.002, region.Width.Meters, 9);
            Assert.Equal(0.001, region.Height.Meters, 9);
            Assert.Equal(10, region.Angle.Degrees, 6);
            Assert.Equal(20, region.RotationAngle.Degrees, 6);

            // A circle of radius 1 mm from the same corner: a 2 mm square about its centre.
            var circle = holders.CalculateSampleAreaStageRegion(new SampleArea { Location = At(0.001, 0.004), Width = M(0.001), Height = M(0.001), IsCircular = true }, BaseTypes.Angle.FromDegrees(10));
            // For a circle Width is the radius: the centre is (0.001 + 0.001, 0.004 - 0.001) =
            // (0.002, 0.003), and the sides are twice the radius.
            centre = stage.Transform(new System.Windows.Point(0.002, 0.003));
            Assert.Equal(centre.X, circle.X.Meters, 9);
            Assert.Equal(centre.Y, circle.Y.Meters, 9);
            Assert.Equal(0.002, circle.Width.Meters, 9);
            Assert.Equal(0.002, circle.Height.Meters, 9);
        }

        [Fact]
        public void HolderDefinitions_KeepCalibrationOffsetAndProjectDefinitionsPerProvider()
        {
            var definitions = Get<IHolderDefinitonManager>();
            var holder = new HolderLayer { DisplayName = "Cartridge", HolderGuid = Guid.NewGuid() };
            var offset = new Matrix(1, 0, 0, 1, 0.5, -0.25);
            // A holder with no saved offset gives null.
            Assert.Null(definitions.LoadLocalOffset(holder));
            var provider = new Provider { Files = new[] { "a.holder" } };
            app.PluginContainer.Plugins.Add(provider);
            // A second provider with no definition files.
            app.PluginContainer.Plugins.Add(new Provider());

            definitions.SaveLocalOffset(holder, offset);
            Assert.Equal(offset, definitions.LoadLocalOffset(holder));
            definitions.DeleteLocalOffset(holder);
            Assert.Null(definitions.LoadLocalOffset(holder));

            definitions.SavePluginLocalCalibration(holder, new Definition { Text = "calibrated" });
            Assert.Equal("calibrated", ((Definition)definitions.LoadPluginLocalCalibration(holder)).Text);
            // A calibration in the old form is read with the old reader; one that neither reads gives null and a warning.
            var file = app.HolderManagerService.DeterminePluginCalibrationFilePath(holder, provider);
            using (var stream = File.Create(file))
                Common.Utils.DataContractSerializer.Serialize(stream, new LocalHolderDefinition { Name = "old" });
            Assert.Equal("old", ((LocalHolderDefinition)definitions.LoadPluginLocalCalibration(holder, provider.PluginGuid)).Name);
            File.WriteAllText(file, "garbage");
            Assert.Null(definitions.LoadPluginLocalCalibration(holder));
            // The failed read is also reported through a dialog titled Calibration failed.
            Assert.Equal("Calibration failed", app.DialogService.Shown.Last().Title);
            definitions.DeletePluginLocalCalibration(holder);
            Assert.False(File.Exists(file));

            var project = Host.NewFolder();
            definitions.SavePluginHolderDefinition(project, holder, provider, new Definition { Text = "geometry" });
            definitions.SavePluginHolderDefinitions(holder, project);
            // Two plus signs: the text went through the provider's folder writer twice.
            Assert.Equal("geometry++", ((Definition)definitions.LoadPluginHolderDefinition(project, holder)).Text);
            // Definitions are kept in the project under Holder/StoredDefinitions, one folder per
            // plug-in GUID.
            Assert.True(Directory.Exists(Path.Combine(project, "Holder", "StoredDefinitions", provider.PluginGuid.ToString())));
            provider.FailReading = true;
            Assert.Null(definitions.LoadPluginHolderDefinition(project, holder));
            // A provider that cannot read gives null and a Holder definition dialog.
            Assert.Equal("Holder definition", app.DialogService.Shown.Last().Title);
            // The provider whose Files is null adds nothing to the list.
            Assert.Equal(new[] { "a.holder" }, definitions.GetHolderDefinitionFiles());
            // Deleting the project's holder content removes the whole Holder folder.
            definitions.DeleteProjectHolderContent(project);
            Assert.False(Directory.Exists(Path.Combine(project, "Holder")));
        }

        [Fact]
        public void FocalPlane_PredictsFocusFromThreePointsTurnedByTheStageRotation()
        {
            var focus = Get<IFocalReferencePlaneService>();
            var changes = 0;
            focus.IsReferencePlaneSetChanged += (s, e) => changes++;
            // Without a reference plane, asking for focus throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => focus.GetFocus(At(0, 0)));

            // z = 1 + 2x + 3y, the plane seen at stage rotation 10 degrees.
            focus.SetReferencePlane(Tuple.Create(At(0, 0, 10), M(1)), Tuple.Create(At(1, 0), M(3)), Tuple.Create(At(0, 1), M(4)));
            Assert.True(focus.IsReferencePlaneSet);
            // A point with no rotation is read as it stands: 1 + 2·2 + 3·3 = 14.
            Assert.Equal(1 + 2 * 2 + 3 * 3, focus.GetFocus(At(2, 3)).Meters, 9);
            // A position missing a coordinate is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => focus.GetFocus(new BaseTypes.Position(null, M(1))));
            // At 100 degrees the point is turned back by 90: (1, 0) is read at (0, -1).
            Assert.Equal(1 - 3, focus.GetFocus(At(1, 0, 100)).Meters, 9);
            // Through a measured focus: the plane is shifted to pass through it.
            Assert.Equal(1 + 2 + 0.5, focus.GetFocus(At(1, 0), At(0, 0), M(1.5)).Meters, 9);

            focus.ClearReferencePlane();
            focus.ClearReferencePlane();
            Assert.False(focus.IsReferencePlaneSet);
            // Setting and clearing twice raise two changes in all.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void FocalPlane_ANewPlaneWithoutRIsNotTurnedByTheEarlierPlanesR()
        {
            var focus = Get<IFocalReferencePlaneService>();
            focus.SetReferencePlane(Tuple.Create(At(0, 0, 10), M(1)), Tuple.Create(At(1, 0), M(3)), Tuple.Create(At(0, 1), M(4)));
            focus.SetReferencePlane(Tuple.Create(At(0, 0), M(1)), Tuple.Create(At(1, 0), M(3)), Tuple.Create(At(0, 1), M(4)));
            // The second plane has no rotation, so the point at 100 degrees is turned by the full
            // 100 degrees, not 90: (1, 0) is read where the plane gives 1 + 2 = 3.
            Assert.Equal(1 + 2, focus.GetFocus(At(1, 0, 100)).Meters, 9);
        }
    }
}
