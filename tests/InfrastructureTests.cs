/*
 * Checks the infrastructure services a plug-in gets from the locator that Host.Start returns: the
 * registry itself, logging, performance timing, notifications, feature flags, file I/O, directory
 * watching, dispatching, system, layer and tile locks, automation state, translation and the
 * job-control registries. Each test starts a host, takes the services it needs by interface,
 * drives them and checks the outcome through return values, raised events or files on disk. The
 * log files are read through ReadLog while the logger may still hold them open. The watcher and
 * waiter tests depend on timing, so they sleep and wait with timeouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Maps.Common.Services.Logging;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.JobControl;
using Maps.Plugins.Interfaces.Services.NotificationsService;
using Maps.Plugins.Services.Services.AutomationStateService;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Interfaces.Services.JobControl;
using Xunit;

namespace Maps.Plugins.Services.Tests
{
    public class InfrastructureTests
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite so the read works while the logging service still has the
        /// file open for writing, and trims trailing NUL characters so the Contains checks see only
        /// the text.
        /// </summary>
        private static string ReadLog(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd().TrimEnd('\0');
            }
        }

        [Fact]
        public void ServiceRegistry_CreatesOnceAndSignalsInitialization()
        {
            // Host.Start hands back a locator whose services are already initialised and
            // registered.
            var locator = Host.Start();
            Assert.True(locator.IsServicesInitialized);
            Assert.True(locator.IsServiceRegistered<ILoggingService>());
            // An interface that was never registered reports false, and asking for it throws
            // KeyNotFoundException rather than returning null.
            Assert.False(locator.IsServiceRegistered<IComparable>());
            Assert.Throws<KeyNotFoundException>(() => locator.GetService<IComparable>());
            // Both logging interfaces resolve to one and the same instance.
            Assert.Same(locator.GetService<ILoggingService>(), locator.GetService<IAdapterLoggingService>());
            // Registering an interface a second time throws ArgumentException, whatever the
            // factory returns.
            Assert.Throws<ArgumentException>(() => locator.RegisterService<ILoggingService>(() => null));

            // The event, a waiter and creating once, on a registry of its own.
            var registry = new ServiceLocator.ServiceLocator();
            // The factory bumps this counter on each call and returns it, so the value served also
            // tells how often the factory ran.
            var created = 0;
            registry.RegisterService<IComparable>(() => ++created);
            var raised = false;
            registry.ServicesIntitialized += (s, e) => raised = true;
            // The waiter thread blocks in WaitForServiceInitialized until InitializeServices runs;
            // the 10 second Join fails the test if it is never released.
            var waiter = new Thread(registry.WaitForServiceInitialized);
            waiter.Start();
            registry.InitializeServices();
            Assert.True(waiter.Join(TimeSpan.FromSeconds(10)));
            Assert.True(raised && registry.IsServicesInitialized);
            Assert.Equal(1, registry.GetService<IComparable>());
            // Initialisation and the later lookup together ran the factory just once, so the
            // instance is created once and then reused.
            Assert.Equal(1, created);
        }

        [Fact]
        public void Logging_WritesTheApplicationAndTraceLogs()
        {
            var logging = Host.Start().GetService<ILoggingService>();
            // A fresh GUID in every message keeps the Contains checks from matching lines that
            // earlier runs left in the same log files.
            var marker = Guid.NewGuid().ToString();
            Log.Trace("trace " + marker, new InvalidOperationException("inner " + marker));
            logging.LogWarning("warn " + marker, Originator.Plugin);
            Properties.Log.Error("error " + marker);

            // Application log lines read Level|Application|Originator|message; messages from
            // Properties.Log carry the originator PluginServices.
            var application = ReadLog(Path.Combine(logging.LogLocation, "Maps3.Infra.log"));
            Assert.Contains("Warning|Application|Plugin|warn " + marker, application);
            Assert.Contains("Error|Application|PluginServices|error " + marker, application);
            // Trace output goes to a file of its own, and it includes the message of the exception
            // passed along with it.
            var trace = ReadLog(Path.Combine(logging.LogLocation, "Maps3.Trace.log"));
            Assert.Contains("trace " + marker, trace);
            Assert.Contains("inner " + marker, trace);
        }

        [Fact]
        public void Performance_TimesADisposedLogAndRaisesTheEntry()
        {
            var service = Host.Start().GetService<IPerformanceLoggingService>();
            var entries = new List<PerformanceLogEntry>();
            service.PerformanceEntryLogged += (s, e) => entries.Add(e.Value);
            var tag = "tag" + Guid.NewGuid().ToString("N");
            // The returned scope times its block and logs the entry when it is disposed.
            using (Properties.Performance.Log(tag, "a", "b"))
            {
                // Sleeping 20 ms lets the check below ask for at least 15 ms with room for timer
                // granularity.
                Thread.Sleep(20);
            }
            using (var quiet = service.Log("quiet", Originator.Plugin))
            {
                // With LogOnlyWarning set, this timing raises no entry: the list below holds only
                // the tagged and the explicit ones.
                quiet.LogOnlyWarning = true;
            }
            // LogExplicitTime records the given two seconds directly, with no timer.
            service.LogExplicitTime("explicit", "Plugin", TimeSpan.FromSeconds(2), true);

            Assert.Equal(new[] { tag, "explicit" }, entries.ConvertAll(e => e.Tag));
            Assert.True(entries[0].ElapsedTime >= TimeSpan.FromMilliseconds(15));
            // The static MapsServices lookup is expected to reach the same logging service, so
            // Performance.log lies in its log folder.
            var logLocation = Maps.Common.Services.MapsServices.GetService<ILoggingService>().LogLocation;
            Assert.Contains(tag + ": ", ReadLog(Path.Combine(logLocation, "Performance.log")));
        }

        [Fact]
        public void Notifications_KeepPipelinesAndEntries()
        {
            var service = Host.Start().GetService<INotificationsService>();
            var pipeline = service.OpenPipeline("import");
            service.NotifyInfo(pipeline, "started");
            // Of the info message and the debug warning, only one entry is kept.
            service.NotifyWarning(pipeline, "debug", isDebugMessage: true);
            service.ClosePipeline(pipeline);
            // Closing a pipeline gives it a Duration.
            Assert.NotNull(pipeline.Duration);
            Assert.Single(service.Entries);

            service.Clear();
            // After Clear, a notification on the closed pipeline brings that same pipeline back
            // into Pipelines, with one entry that carries the pipeline's name.
            service.NotifyError(pipeline, "late");
            Assert.Same(pipeline, Assert.Single(service.Pipelines));
            Assert.Equal("import", Assert.Single(service.Entries).Name);
        }

        [Fact]
        public void FeatureFlags_AreSetOnce()
        {
            var service = Host.Start().GetService<IFeatureFlagsService>();
            // A flag starts unset and stays set once SetFeature is called.
            Assert.False(service.IsFeatureSet(FeatureFlag.Experimental));
            service.SetFeature(FeatureFlag.Experimental);
            Assert.True(service.IsFeatureSet(FeatureFlag.Experimental));
        }

        [Fact]
        public void FileIo_CopiesADirectoryTree()
        {
            var service = Host.Start().GetService<IFileIOWrapperService>();
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "a");
            // The copy target is a sibling of the source whose name ends in -copy.
            var target = source + "-copy";

            Assert.True(service.CopyDirectory(source, target));
            Assert.Equal("a", File.ReadAllText(Path.Combine(target, "sub", "a.txt")));
            // Directory_GetDirectories returns full paths, the way Directory.GetDirectories does.
            Assert.Equal(new[] { Path.Combine(target, "sub") }, service.Directory_GetDirectories(target));
            Assert.Equal("a.txt", service.Path_GetFileName(Path.Combine(target, "sub", "a.txt")));
            // A missing source makes CopyDirectory return false instead of throwing.
            Assert.False(service.CopyDirectory(source + "-missing", target));
        }

        [Fact]
        public void DirectoryWatcher_ReportsCreatedAndDeletedFiles()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The watcher is made for a folder that does not exist yet; the folder is created only
            // after the handlers are attached.
            using (var watcher = Host.Start().GetService<IDirectoryWatcherService>().CreateWatcher(folder))
            {
                var created = new ManualResetEventSlim();
                var deleted = new ManualResetEventSlim();
                // Handlers check the file name because other notifications may arrive for the same
                // folder.
                watcher.FileCreated += (s, e) => { if (e.Value.EndsWith("a.txt")) created.Set(); };
                watcher.FileDeleted += (s, e) => { if (e.Value.EndsWith("a.txt")) deleted.Set(); };
                Directory.CreateDirectory(folder);
                // This pause lets the watcher take up the newly created folder before the file is
                // written.
                Thread.Sleep(1500);
                File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
                Assert.True(created.Wait(TimeSpan.FromSeconds(10)));
                File.Delete(Path.Combine(folder, "a.txt"));
                Assert.True(deleted.Wait(TimeSpan.FromSeconds(10)));

                // A folder is no file to wait for: a file made later under its name is reported once.
                var b = Path.Combine(folder, "b");
                var createdB = 0;
                watcher.FileCreated += (s, e) => { if (e.Value == b) Interlocked.Increment(ref createdB); };
                Directory.CreateDirectory(b);
                Thread.Sleep(1500);
                Directory.Delete(b);
                File.WriteAllText(b, "b");
                // The longer wait gives any duplicate or late notification for b time to arrive
                // before the count is checked.
                Thread.Sleep(2500);
                Assert.Equal(1, createdB);
            }
        }

        [Fact]
        public void Dispatcher_RunsInlineWithoutAHostDispatcher()
        {
            var service = Host.Start().GetService<IDispatcherService>();
            var calls = new List<int>();
            // With no host dispatcher, Invoke and both BeginInvoke overloads run inline on the
            // caller, so the list is complete and in order without any waiting.
            service.Invoke(new Action<int>(calls.Add), 1);
            service.BeginInvoke(new Action<int>(calls.Add), 2);
            service.BeginInvoke(() => calls.Add(3));
            Assert.Equal(new[] { 1, 2, 3 }, calls);
        }

        [Fact]
        public void SystemLock_HasOneOwnerAndReleasesOnDispose()
        {
            var service = Host.Start().GetService<ISystemLockService>();
            var changes = 0;
            service.IsLockedChanged += (s, e) => changes++;
            var owner = new object();
            var handle = service.Lock(owner);
            Assert.True(service.IsLocked && service.IsLockedBy(owner));
            // A second Lock by the current owner returns null instead of a new handle, while
            // another owner is refused with LockedException.
            Assert.Null(service.Lock(owner));
            Assert.Throws<LockedException>(() => service.Lock(new object()));
            // Unlock by an object that is not the owner leaves the lock held.
            service.Unlock(new object());
            Assert.True(service.IsLocked);
            handle.Dispose();
            Assert.False(service.IsLocked);
            // After the release, the disposed handle itself is refused as a new owner.
            Assert.Throws<LockedException>(() => service.Lock(handle));
            // All these calls raise only two IsLockedChanged events.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void SystemLock_IsReleasedByAKeyEqualToTheOwners()
        {
            var service = Host.Start().GetService<ISystemLockService>();
            // Owners are compared by equality: the two boxed 7s are distinct objects but still
            // match.
            service.Lock(7);
            Assert.True(service.IsLockedBy(7));
            service.Unlock(7);
            Assert.False(service.IsLocked);
        }

        [Fact]
        public void AutomationState_ComesFromTheHost()
        {
            // The automation flag is read from the PerseusApplication given to Host.Start.
            var locator = Host.Start(new PerseusApplication { IsAutomationRun = true });
            Assert.True(locator.GetService<IAutomationStateService>().IsThisAnAutomationRun);
        }

        [Fact]
        public void Translation_FormatsTheStringTableText()
        {
            // The string table is static and shared, so the key is set before the service is
            // resolved; Translate fills the placeholder with its arguments.
            WpfTranslationLibrary.TranslationViewModel.Strings["greeting"] = "Hello {0}";
            var service = Host.Start().GetService<ITranslationService>();
            Assert.Equal("Hello Maps", service.Translate("greeting", "Maps"));
        }

        [Fact]
        public void LayerLocks_ShareByPermissionAndExcludeOthers()
        {
            var service = Host.Start().GetService<ILayerLockService>();
            var layer = Guid.NewGuid();
            var changes = new List<bool>();
            service.LockChanged += (s, e) => changes.Add(e.IsLocked);
            // The indexer hands out one cached lock object per layer GUID.
            var layerLock = service[layer];
            Assert.Same(layerLock, service[layer]);

            var viewing = layerLock.LockFor(LayerPermission.Viewing);
            Assert.True(layerLock.IsLockedFor(LayerPermission.Viewing));
            Assert.False(layerLock.IsLockedFor(LayerPermission.Deleting));
            // While the viewing lock is held, waiting for an exclusive lock gives up with
            // TimeoutException after the given time.
            Assert.Throws<TimeoutException>(() => layerLock.WaitForExclusiveLock(TimeSpan.FromMilliseconds(250)));
            viewing.Dispose();
            using (layerLock.ExclusiveLock())
            {
                Assert.Throws<LockedException>(() => layerLock.Lock());
            }
            // The lock taken here is never released, so the last change reported is true.
            Assert.NotNull(layerLock.WaitForLock(TimeSpan.FromMilliseconds(250)));
            // One value per change, in order: viewing taken, viewing released, exclusive taken,
            // exclusive released, and the lock from WaitForLock.
            Assert.Equal(new[] { true, false, true, false, true }, changes);

            service.ClearLocks();
            // ClearLocks drops the cached locks, so the indexer builds a new one.
            Assert.NotSame(layerLock, service[layer]);
        }

        [Fact]
        public void TileLocks_AreOnePerLayerTile()
        {
            var service = Host.Start().GetService<ILayerTileLockService>();
            var layer = Guid.NewGuid();
            // Tile locks are keyed by layer and tile position, so (1, 2) and (2, 1) get different
            // locks.
            var tileLock = service[layer, new Point(1, 2)];
            Assert.Same(tileLock, service[layer, new Point(1, 2)]);
            Assert.NotSame(tileLock, service[layer, new Point(2, 1)]);
            using (tileLock.Lock())
            {
                Assert.True(tileLock.IsLocked);
            }
            service.ClearLocks();
            Assert.NotSame(tileLock, service[layer, new Point(1, 2)]);
        }

        [Fact]
        public void PostAcquisition_RegistersNamedStepsPerPlugin()
        {
            var locator = Host.Start();
            var service = locator.GetService<IJobControlPostAcquisitionService>();
            var container = locator.GetService<IJobControlPostAcquisitionContainerService>();
            var plugin = Guid.NewGuid();
            var events = 0;
            container.PostAcquisitionActivationChanged += (s, e) => events++;
            // The action returns its argument, or false when it is given null.
            service.RegisterPostAcquisition("stitch", plugin, on => on ?? false);
            // The same step name cannot be registered twice for one plug-in.
            Assert.Throws<InvalidOperationException>(() => service.RegisterPostAcquisition("stitch", plugin, on => true));
            Assert.True(container.GetPostAcquisitionActions(plugin)["stitch"](true));
            service.UnregisterPostAcquisition("stitch", plugin);
            // Unregistering a step that is already gone does not throw.
            service.UnregisterPostAcquisition("stitch", plugin);
            Assert.Empty(container.GetPostAcquisitionActions(plugin));
            // The four register and unregister calls raise two activation events in all.
            Assert.Equal(2, events);
        }

        [Fact]
        public void TimeEstimation_FallsBackToTheEstimate()
        {
            var locator = Host.Start();
            var service = locator.GetService<IJobControlTimeEstimationService>();
            var container = locator.GetService<IJobControlTimeEstimationContainerService>();
            var job = Guid.NewGuid();
            service.SetTimeEstimation(job, TimeSpan.FromMinutes(10));
            // With only an estimate set, the estimate is what the container gives as remaining
            // time.
            Assert.Equal(TimeSpan.FromMinutes(10), container.GetJobRemainingTime(job));
            service.SetTimeRemaining(job, TimeSpan.FromMinutes(4));
            // A remaining time that is set takes the place of the estimate.
            Assert.Equal(TimeSpan.FromMinutes(4), container.GetJobRemainingTime(job));
            service.EnableRemainingTimeEstimationForPlugin(job);
            Assert.True(container.GetIsRemainingTimeEstimationEnabledForPlugin(job));
            service.UnregisterJobTimeEstimation(job);
            // After unregistering, the job has no remaining time at all.
            Assert.Null(container.GetJobRemainingTime(job));
        }
    }
}
