/*
 * Starts the application services through Host.Start with throwaway hosts and checks them against
 * a local MapsServer: the simulation flag, the disk space monitor, internet and proxy detection,
 * bug reports and their upload, auto update checks and downloads, cron schedules, job statistics
 * and business analytics. TempDir gives every host, project and update store its own folder, and
 * StartServer runs the server on the fixed address the services are configured to call. CountInLog
 * counts a phrase in a log file, so a test takes the count before an action and compares it
 * afterwards. Tests that need an unreachable server run their last part after the using block has
 * disposed the server. Several services are refused by the licence, and those tests still call
 * their methods directly to reach the work behind that check.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Services.BusinessAnalyticsService;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.BugreportService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Services.AutoUpdateService.Cron;
using Maps.Server;
using Newtonsoft.Json.Linq;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Maps.Plugins.Services.Tests
{
    /// <summary>
    /// The online and machine services. tests/App.config points their server addresses at the
    /// server stand-in on 127.0.0.1.
    /// </summary>
    public class OnlineServicesTests
    {
        /// <summary>
        /// StartServer listens here. The offline halves of the tests rely on nothing answering at
        /// this address once their server has been disposed.
        /// </summary>
        private const string ServerAddress = "http://127.0.0.1:39573";
        /// <summary>
        /// The plug-in identity that IsSimulation compares the active microscope manager's
        /// PluginGuid against.
        /// </summary>
        private static readonly Guid SimulatorPlugin = new Guid("{bb3b6396-7dbc-41da-810a-32b583f4d214}");

        /// <summary>
        /// Each call makes a new folder named by a fresh GUID under the system temp path, so no two
        /// hosts or tests share settings, projects or update stores; nothing here deletes these
        /// folders.
        /// </summary>
        private static string TempDir()
        {
            var path = Path.Combine(Path.GetTempPath(), "OnlineServicesTests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Without a folder the server gets an empty update store; callers stop it by disposing it
        /// in a using block.
        /// </summary>
        private static MapsServer StartServer(string updatesFolder = null)
        {
            var server = new MapsServer(ServerAddress, updatesFolder ?? TempDir());
            server.Start();
            return server;
        }

        private static int CountInLog(string file, string text)
        {
            // The logging service's folder; a test that runs first in the process starts the services for it.
            var path = Path.Combine((MapsServices.Locator ?? Host.Start()).GetService<ILoggingService>().LogLocation, file);
            // FileShare.ReadWrite lets the file be opened while the logging service still holds it
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                var log = reader.ReadToEnd();
                var count = 0;
                // Each search restarts one character after the last hit, so overlapping matches
                // count: "aa" in "aaa" is found at 0 and 1, giving 2.
                for (var i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + 1, StringComparison.Ordinal))
                {
                    count++;
                }
                return count;
            }
        }

        /// <summary>A host with a microscope plug-in, an open project and its own settings folder.</summary>
        private static PerseusApplication HostWithProject(string project)
        {
            // The manager and the plug-in factory share this GUID, so a service that looks up the
            // active plug-in finds "Test microscope" and its version.
            var pluginGuid = Guid.NewGuid();
            var application = new PerseusApplication(TempDir())
            {
                ActiveMicroscopeManager = new MicroscopeManager
                {
                    PluginGuid = pluginGuid, IsConnected = true, MicroscopeModel = "Model X", MicroscopeVersion = new Version(2, 1),
                    Hfw = new Maps.Plugins.DataTypes.Length(0.001), CurrentMode = "SEM"
                }
            };
            application.PluginContainer.Plugins.Add(new PluginFactory { PluginGuid = pluginGuid, DisplayName = "Test microscope", Version = new Version(1, 2, 3) });
            // The given folder is opened as the project, so project files such as Project.xml are
            // written there.
            application.ProjectService.OpenProject(project);
            return application;
        }

        [Fact]
        public void IsSimulation_OnlyForASimulatorPluginWhileTheSimulatorRuns()
        {
            // With the simulator's plug-in GUID but no simulator process running, the flag is
            // still false.
            var simulatorHost = new PerseusApplication(TempDir()) { ActiveMicroscopeManager = new MicroscopeManager { PluginGuid = SimulatorPlugin } };
            Assert.False(Host.Start(simulatorHost).GetService<IIsSimulationService>().IsSimulation);

            // A process under the simulator's name.
            var simulator = Path.Combine(TempDir(), "RendarioScuBoardSimulator");
            // A copy of sleep gets the simulator's process name; the argument keeps it alive for
            // 30 seconds, long enough for the checks below.
            File.Copy("/bin/sleep", simulator);
            using (var process = Process.Start(simulator, "30"))
            {
                try
                {
                    Assert.True(Host.Start(simulatorHost).GetService<IIsSimulationService>().IsSimulation);
                    var otherHost = new PerseusApplication(TempDir()) { ActiveMicroscopeManager = new MicroscopeManager { PluginGuid = Guid.NewGuid() } };
                    // A different plug-in GUID gives false even while the simulator process runs.
                    Assert.False(Host.Start(otherHost).GetService<IIsSimulationService>().IsSimulation);
                    // A start without a host has no microscope manager at all, and the flag is
                    // false there too.
                    Assert.False(Host.Start().GetService<IIsSimulationService>().IsSimulation);
                }
                finally
                {
                    // Killing in finally keeps the process from outliving a failed assertion.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void DiskSpaceMonitor_StopsARunningJobWhenATileIsAcquiredOnALowDisk()
        {
            // The start has made the monitor.
            var application = new PerseusApplication(TempDir());
            // The director's State shows whether the monitor stopped the job.
            var director = new AcquisitionJobDirector();
            Host.Start(application, director);
            var group = new LayerGroup();
            var tileLayer = new TileLayer("Tiles") { Columns = 3, Rows = 1 };
            group.Layers.Add(tileLayer);
            application.ProjectService.OpenProject(TempDir()).LayerGroups.Add(group);
            application.DialogService.Shown.TryDequeue(out _); // the simulator's warning (tests/App.config)

            // Acquiring a tile while no job runs must leave the director idle and show no dialog.
            tileLayer.Tiles[0, 0].Acquired = true; // no job running
            director.Start();
            tileLayer.Tiles[1, 0].Queued = true;
            tileLayer.Tiles[0, 0].Acquired = false;
            // The acquire before the start, the queued tile and the cleared flag have not stopped
            // the job.
            Assert.Equal(JobState.Running, director.State);

            // An acquired tile while the job runs is what sends the monitor to check the disk.
            tileLayer.Tiles[2, 0].Acquired = true;
            var dialogs = application.DialogService;
            // The monitor reacts off the test thread, so this waits up to five seconds for a
            // dialog.
            Assert.True(SpinWait.SpinUntil(() => dialogs.Shown.Count > 0, 5000));
            Assert.Equal(JobState.Idle, director.State);
            // Because the earlier warning was dequeued, the only dialog left must be the low disk
            // one.
            Assert.Equal("Disk Space Low", Assert.Single(dialogs.Shown).Title);
        }

        [Fact]
        public void Internet_AvailableWhenTheServerAnswersElseNotEvenThroughTheProxy()
        {
            using (var server = StartServer())
            {
                var internet = Host.Start().GetService<IInternetService>();
                Assert.True(internet.IsInternetAvailable);
                Assert.False(internet.UseProxy);
                // The availability check is a GET on /api on the server.
                Assert.Contains("GET /api", server.Requests);

                // A handler of the change event that reads the answer gets it from the one check.
                var fresh = new InternetService.InternetService();
                var changes = 0;
                // Only the first change event asserts, so later events that read the property
                // cannot fail the test.
                fresh.IsInternetAvailableChanged += (s, e) => { if (++changes == 1) Assert.True(fresh.IsInternetAvailable); };
                Assert.True(fresh.IsInternetAvailable);
                // Reading the property once raised exactly one change.
                Assert.Equal(1, changes);
            }

            // The server is disposed now, so a new start finds nothing at the address.
            var offline = Host.Start().GetService<IInternetService>();
            Assert.False(offline.IsInternetAvailable);
            Assert.False(offline.UseProxy);
            // The proxy address and credentials come from the app settings; the asserts compare
            // them with the configured values.
            var proxy = offline.GetProxy();
            Assert.Equal(new Uri("http://127.0.0.1:39574"), proxy.Address);
            var credentials = proxy.Credentials.GetCredential(proxy.Address, "Basic");
            Assert.Equal("user", credentials.UserName);
            Assert.Equal("secret", credentials.Password);
        }

        [Fact]
        public void Internet_NotAvailableWithoutProxySettings()
        {
            // A process whose app settings lack the proxy's; no server runs.
            var config = Path.Combine(TempDir(), "NoProxy.config");
            // Copies this test process's config, dropping every line that mentions Proxy.
            File.WriteAllLines(config, File.ReadAllLines(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Where(l => !l.Contains("Proxy")));
            // A new AppDomain reads its own configuration file, so only code run inside it sees
            // the config without proxy settings.
            var domain = AppDomain.CreateDomain("NoProxy", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack runs the lambda in the new domain, where ServicesStartup.Start builds
                // the services from the reduced config.
                domain.DoCallBack(() => Assert.False(ServicesStartup.Start(new PerseusApplication(Host.NewFolder())).GetService<IInternetService>().IsInternetAvailable));
            }
            finally
            {
                // Unloading in finally frees the domain even when the assertion fails.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void BugReport_ZipsDescriptionMachineFactsLogsAndProjectFiles()
        {
            var project = TempDir();
            var application = HostWithProject(project);
            var locator = Host.Start(application);
            application.ProjectService.OpenProject(project); // the project log follows the project opened now
            var report = locator.GetService<IBugReportService>().GenerateBugReport("stage hangs");

            // Reports are written under the app data folder in BugReports, named by the service.
            var folder = Path.Combine(application.ConfigurationService.AppDataFullPath, "BugReports");
            Assert.Equal(folder, Path.GetDirectoryName(report));
            // Only the zip is left in the folder; no subfolder remains beside it.
            Assert.Empty(Directory.GetDirectories(folder));
            using (var zip = ZipFile.OpenRead(report))
            {
                var names = zip.Entries.Select(e => e.Name).ToList();
                // The zip carries the project log, the project file and the infrastructure log
                // next to BugReport.txt.
                Assert.Contains("NewProjectLog.log", names);
                Assert.Contains("Project.xml", names);
                Assert.Contains("Maps3.Infra.log", names);
                using (var reader = new StreamReader(zip.Entries.Single(e => e.Name == "BugReport.txt").Open()))
                {
                    var text = reader.ReadToEnd();
                    Assert.Contains("Description: stage hangs", text);
                    // The plug-in and model lines come from the plug-in factory and manager set up
                    // in HostWithProject.
                    Assert.Contains("Plugin Name: Test microscope", text);
                    Assert.Contains("Model: Model X", text);
                    Assert.Contains("Logical Processors: " + Environment.ProcessorCount, text);
                    Assert.Contains("Project-Log file: ProjectLog.log", text);
                }
            }
        }

        [Fact]
        public void BugReportUpload_RefusedByTheLicenceAndSentBehindIt()
        {
            // The server runs from the start, which checks the internet once.
            IBugReportService service;
            using (var server = StartServer())
            {
                service = Host.Start(HostWithProject(TempDir())).GetService<IBugReportService>();
                // Without the licence the online upload is reported as unavailable.
                Assert.False(service.IsOnlineBugReportAvailable);

                // Behind the check: the upload to the crash report server.
                var report = service.GenerateBugReport("upload me");
                var content = File.ReadAllBytes(report);
                service.SendReport(report);
                // The server received exactly one crash upload, carrying the machine name, the
                // file name and the exact bytes of the zip.
                var crash = Assert.Single(server.Crashes);
                Assert.Equal(Environment.MachineName, crash.Fields["hostname"]);
                Assert.Equal(Path.GetFileName(report), crash.FileName);
                Assert.Equal(content, crash.Content);
                // A report that was uploaded is deleted.
                Assert.False(File.Exists(report));

                // Makes and uploads a second report in one call, bringing the server's count to
                // two.
                service.CreateAndSendBugReport();
                Assert.Equal(2, server.Crashes.Count);
            }

            // With no server the report stays for a later try.
            var kept = service.GenerateBugReport("kept");
            service.SendReport(kept);
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void AutoUpdate_RefusedByTheLicenceAndDownloadsANewerVersionBehindIt()
        {
            var updates = TempDir();
            // The build number is the low 16 bits of the tick count, so repeated runs rarely reuse
            // a download folder; a count of 0x12345678 gives 9.0.22136.
            var newer = new Version(9, 0, Environment.TickCount & 0xFFFF);
            var downloaded = Path.Combine(Path.GetTempPath(), "mapsUpdates", newer.ToString());
            try
            {
                // The store starts with only version 0.9.0, and CheckForUpdate below finds it not
                // newer.
                using (var zip = ZipFile.Open(Path.Combine(updates, "0.9.0.zip"), ZipArchiveMode.Create))
                {
                    zip.CreateEntry("setup.exe");
                }
                // The server runs from the start, which checks the internet once.
                using (var server = StartServer(updates))
                {
                    // The refusal count before this start, so the wait below sees only the message
                    // this start logs.
                    var refusals = CountInLog("Maps3.Trace.log", "Disabled by Internal License not available");
                    var application = new PerseusApplication(TempDir());
                    var service = Host.Start(application).GetService<IAutoUpdateService>();
                    Assert.False(service.IsLicenseEnabled);
                    // The licence check logs its refusal off the test thread, so this waits for
                    // the count to rise.
                    Assert.True(SpinWait.SpinUntil(() => CountInLog("Maps3.Trace.log", "Disabled by Internal License not available") > refusals, 5000));
                    Assert.False(service.IsUpdateAvailable);

                    // The user turning it on is saved, but the licence still keeps the service from starting.
                    var starts = CountInLog("Maps3.Trace.log", "Starting AutoUpdateService...");
                    ((AutoUpdateService.AutoUpdateService)service).IsEnabledByUser = true;
                    // The user's choice is written to UserSettings.xml at once.
                    Assert.Contains("<IsAutoUpdateEnabledByUser>true<", File.ReadAllText(Path.Combine(application.ConfigurationService.AppDataFullPath, "UserSettings.xml")));
                    // No new start message was logged, so turning the setting on did not start the
                    // service.
                    Assert.Equal(starts, CountInLog("Maps3.Trace.log", "Starting AutoUpdateService..."));

                    // Behind the check: the update check and download from the update server.
                    Assert.False(service.CheckForUpdate());
                    Assert.False(service.IsUpdateAvailable);

                    // The same zip under the newer version's name makes that version the newest on
                    // the server.
                    File.Copy(Path.Combine(updates, "0.9.0.zip"), Path.Combine(updates, newer + ".zip"));
                    Assert.True(service.CheckForUpdate());
                    Assert.Equal(newer, service.NewVersion);
                    Assert.True(service.IsUpdateAvailable);
                    // After the check returns true, the version is known, the update is ready and
                    // setup.exe is already unzipped.
                    Assert.True(service.IsUpdateReady);
                    Assert.True(File.Exists(Path.Combine(downloaded, "setup.exe")));
                    // The download is a GET for the installer of that exact version.
                    Assert.Contains("GET /api/maps/versions/" + newer + "/installer", server.Requests);
                }
            }
            finally
            {
                // The download folder is shared by all runs under the temp path, so it is removed
                // even after a failure.
                if (Directory.Exists(downloaded))
                {
                    Directory.Delete(downloaded, true);
                }
            }
        }

        [Fact]
        public void AutoUpdate_AFailedCheckFindsNoUpdateAndTheCheckAfterFailedDownloadsWaitsForTheUnzip()
        {
            var updates = TempDir();
            // Both versions share the build number, and 9.2 sorts above 9.1.
            var tick = Environment.TickCount & 0xFFFF;
            var failing = new Version(9, 1, tick);
            var newer = new Version(9, 2, tick);
            var downloads = Path.Combine(Path.GetTempPath(), "mapsUpdates");
            try
            {
                // The zip's name carries no version, and CheckForUpdate below finds no update from
                // it.
                File.WriteAllText(Path.Combine(updates, "nightly.zip"), "");
                using (StartServer(updates))
                {
                    var service = Host.Start().GetService<IAutoUpdateService>();
                    Assert.False(service.CheckForUpdate()); // the latest release has no version

                    File.WriteAllText(Path.Combine(updates, failing + ".zip"), "");
                    // FileShare.None blocks every other open of the file while this stream lives.
                    using (new FileStream(Path.Combine(updates, failing + ".zip"), FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // The server cannot read the zip: each download fails with 500. A failure that
                        // signalled twice would let the next check return before its unzip; whether the
                        // second signal is lost is a race, so it fails three times.
                        for (var i = 0; i < 3; i++)
                        {
                            // The check finds 9.1 newer and returns true each time, although its
                            // download fails.
                            Assert.True(service.CheckForUpdate());
                        }
                        using (var zip = ZipFile.Open(Path.Combine(updates, newer + ".zip"), ZipArchiveMode.Create))
                        {
                            zip.CreateEntry("setup.exe");
                            // Random bytes barely compress, so the 8 MiB entry keeps the unzip
                            // long.
                            var data = new byte[1 << 23]; // not unzipped at once
                            new Random().NextBytes(data);
                            using (var entry = zip.CreateEntry("data.bin").Open())
                            {
                                entry.Write(data, 0, data.Length);
                            }
                        }
                        // With 9.2 now on the server, the check downloads it.
                        Assert.True(service.CheckForUpdate());
                        // setup.exe exists as soon as the check returns, so the check waited for
                        // the unzip to finish.
                        Assert.True(File.Exists(Path.Combine(downloads, newer.ToString(), "setup.exe")));
                        Assert.True(service.IsUpdateReady);
                    }
                }
            }
            finally
            {
                // Zips and unzipped folders of both versions are deleted from the shared downloads
                // folder.
                foreach (var version in new[] { failing, newer })
                {
                    File.Delete(Path.Combine(downloads, version + ".zip"));
                    if (Directory.Exists(Path.Combine(downloads, version.ToString())))
                    {
                        Directory.Delete(Path.Combine(downloads, version.ToString()), true);
                    }
                }
            }
        }

        /// <summary>A UI thread's context: what is posted to it runs only when that thread is free.</summary>
        private class UiContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) => Posted.Enqueue(() => d(state));
        }

        [Fact]
        public void AutoUpdate_ADownloadStartedOnTheUiThreadEndsWhileThatThreadWaits()
        {
            var updates = TempDir();
            var newer = new Version(9, 3, Environment.TickCount & 0xFFFF);
            var downloaded = Path.Combine(Path.GetTempPath(), "mapsUpdates", newer.ToString());
            try
            {
                using (var zip = ZipFile.Open(Path.Combine(updates, newer + ".zip"), ZipArchiveMode.Create))
                {
                    zip.CreateEntry("setup.exe");
                }
                using (StartServer(updates))
                {
                    var service = Host.Start().GetService<IAutoUpdateService>();
                    var ui = new UiContext();
                    // With this context current on the thread, work the check posts to its context
                    // goes into the queue and does not run.
                    var check = new Thread(() => { SynchronizationContext.SetSynchronizationContext(ui); service.CheckForUpdate(); });
                    check.Start();
                    // The timed join tells whether the check ended before anything posted to the
                    // context had run.
                    var ended = check.Join(10000);
                    while (ui.Posted.TryDequeue(out var posted)) posted(); // frees a thread left waiting
                    // The queue has been drained, so this join lets a check that was left waiting
                    // finish and frees the thread.
                    check.Join();
                    // Asserted only after the thread has ended, so a failure leaves no thread
                    // behind.
                    Assert.True(ended);
                    Assert.True(service.IsUpdateReady);
                }
            }
            finally
            {
                if (Directory.Exists(downloaded))
                {
                    Directory.Delete(downloaded, true);
                }
            }
        }

        [Fact]
        public void Cron_SchedulesMatchFiveFieldsAndJobsRunOnlyAtTheirTime()
        {
            // Fields are minute, hour, day of month, month and day of week: every 15 minutes from
            // 8 to 17 o'clock, in January and July, Monday to Friday.
            var schedule = new CronSchedule("*/15 8-17 * 1,7 1-5");
            var monday = new DateTime(2024, 1, 15, 8, 30, 0);
            // The Monday at 8:30 in January passes every field.
            Assert.True(schedule.IsTime(monday));
            // At 8:31 the minute is not a multiple of 15.
            Assert.False(schedule.IsTime(monday.AddMinutes(1)));
            // Ten hours later it is 18:30, outside 8 to 17.
            Assert.False(schedule.IsTime(monday.AddHours(10)));
            // One month later is February, not in 1,7.
            Assert.False(schedule.IsTime(monday.AddMonths(1)));
            Assert.False(schedule.IsTime(monday.AddDays(5))); // Saturday
            // A schedule made without an expression matches nothing.
            Assert.False(new CronSchedule().IsTime(monday));

            Assert.True(schedule.isValid("5 * * * *"));
            // Each fails for its own reason: minute 60 out of range, four fields, a letter, a
            // range from high to low, a step of 0, day of month 0.
            foreach (var invalid in new[] { "60 * * * *", "* * * *", "a * * * *", "5-1 * * * *", "*/0 * * * *", "* * 0 * *" })
            {
                Assert.False(schedule.isValid(invalid), invalid);
            }
            // A month of 13 makes the constructor throw.
            Assert.Throws<ArgumentException>(() => new CronSchedule("* * * 13 *"));

            var ran = new ManualResetEvent(false);
            var job = new CronJob("5 * * * *", () => ran.Set());
            // Minute 6 does not match "5", so the action does not run.
            job.Execute(new DateTime(2024, 1, 15, 8, 6, 0));
            Assert.False(ran.WaitOne(200));
            job.Execute(new DateTime(2024, 1, 15, 9, 5, 0));
            // The run happens off the calling thread, so the test waits on the event.
            Assert.True(ran.WaitOne(5000));

            // A run still waiting when the schedule matches again is not joined by a second one.
            var runs = 0;
            var release = new ManualResetEvent(false);
            // The action counts itself and then blocks until release is set.
            var waiting = new CronJob("* * * * *", () => { Interlocked.Increment(ref runs); release.WaitOne(); });
            waiting.Execute(monday);
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 5000));
            Thread.Sleep(200);
            // The schedule matches again while the first run is still blocked.
            waiting.Execute(monday.AddMinutes(1));
            release.Set();
            Thread.Sleep(200);
            // After release only one run has happened, so the second match started none.
            Assert.Equal(1, runs);
        }

        [Fact]
        public void JobStatistics_AddsMicroscopeFactsAndSendsNothingWithoutTheLicence()
        {
            using (var server = StartServer())
            {
                var service = Host.Start(HostWithProject(TempDir())).GetService<IJobEstimationStatisticsService>();
                // The service adds its facts to this same object, which the asserts below read.
                var parameters = new JObject { ["tiles"] = 4 };
                service.LogJobRuntime("Acquisition", parameters, TimeSpan.FromSeconds(3));

                // The facts are added off the test thread; MapsVersion appearing shows they are
                // in.
                Assert.True(SpinWait.SpinUntil(() => parameters["MapsVersion"] != null, 5000));
                Assert.Equal("Model X", (string)parameters["microscopeModel"]);
                Assert.Equal("2.1", (string)parameters["MicroscopeVersion"]);
                // Hfw is the value of the Length given to the microscope manager.
                Assert.Equal(0.001, (double)parameters["Hfw"]);
                Assert.Equal("SEM", (string)parameters["CurrentMode"]);
                // Gives an upload time to happen before checking that the server received no jobs.
                Thread.Sleep(300);
                Assert.Empty(server.Jobs);
            }
        }

        [Fact]
        public void BusinessAnalytics_FollowsPerformanceEntriesAndTracksNothingWithoutTheLicence()
        {
            var application = new PerseusApplication(TempDir());
            var configuration = application.ConfigurationService;
            var locator = Host.Start(application);
            var analytics = (BusinessAnalyticsService)locator.GetService<IBusinessAnalyticsService>();
            // Without the licence the service is neither available nor enabled.
            Assert.False(analytics.IsAvailable);
            Assert.False(analytics.IsEnabled);

            // The user's choice is saved; the licence still refuses.
            analytics.IsEnabled = false;
            // Setting false stores the disabled flag and writes UserSettings.xml.
            Assert.True(configuration.GetSettings<UserSettings>().IsBusinessAnalyticsDisabled);
            Assert.True(File.Exists(Path.Combine(configuration.AppDataFullPath, "UserSettings.xml")));
            analytics.IsEnabled = true;
            Assert.False(configuration.GetSettings<UserSettings>().IsBusinessAnalyticsDisabled);
            // Setting true clears the stored flag, but the licence keeps IsEnabled false.
            Assert.False(analytics.IsEnabled);

            var performance = locator.GetService<IPerformanceLoggingService>();
            // Reads the private field behind the PerformanceEntryLogged event to see who is
            // subscribed.
            var logged = (Delegate)performance.GetType().GetField("PerformanceEntryLogged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(performance);
            // The analytics service is among the event's handlers.
            Assert.Contains(logged.GetInvocationList(), d => d.Target == analytics);

            // No tracker was made, so a hit that passed the check would fail and be logged.
            var failures = CountInLog("Maps3.Infra.log", "Failed to track");
            // A performance entry, a screen view and an exception each go down a separate tracking
            // path.
            performance.LogExplicitTime("stitch", "Test", TimeSpan.FromSeconds(1), false);
            analytics.TrackScreenView("Layers");
            analytics.TrackException("boom");
            // Gives any tracking done off the test thread time to log a failure.
            Thread.Sleep(300);
            Assert.Equal(failures, CountInLog("Maps3.Infra.log", "Failed to track"));
        }
    }
}
