/*
 * Keeps the running application up to date. On construction, a background task checks four gates
 * in turn: automation mode, an app setting, the internal license and a user setting. Only when all
 * of them allow it does it register a cron job that asks a REST server for the latest version once
 * an hour. When the server's version is newer than the executing assembly's version and the disk
 * has room, the installer zip is downloaded to a temp folder and unpacked. The checking thread
 * blocks on an AutoResetEvent until the WebClient completion handler signals it. Update() then
 * launches the unpacked installer silently and exits the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;
using Maps.Plugins.Interfaces.Services.InternetService;
using RestSharp;
using Maps.Plugins.Services.AutoUpdateService.Cron;
using Maps.Plugins.Services.Services.AutomationStateService;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Licensing.Interfaces;

namespace Maps.Plugins.Services.AutoUpdateService
{
    public class AutoUpdateService : IAutoUpdateService, IDisposable
    {
        /// <summary>
        /// Resolved from MapsServices on every access instead of being cached; the three service
        /// properties below behave the same way.
        /// </summary>
        private ILicenseService LicenseService
        {
            get
            {
                return MapsServices.GetService<ILicenseService>();
            }
        }

        private IConfigurationService ConfigurationService
        {
            get
            {
                return MapsServices.GetService<IConfigurationService>();
            }
        }

        private IInternetService InternetService
        {
            get
            {
                return MapsServices.GetService<IInternetService>();
            }
        }

        private IAutomationStateService AutomationStateService
        {
            get
            {
                return MapsServices.GetService<IAutomationStateService>();
            }
        }

        /// <summary>
        /// Queries WMI for the signed-in user of the machine and sends it with the version request.
        /// Any exception gives "Unknown", including First() on an empty result.
        /// </summary>
        private String UserName
        {
            get
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                    {
                        var managementObjects = searcher.Get().Cast<ManagementBaseObject>();
                        return (String)managementObjects.First()["UserName"];
                    }
                }
                catch (Exception)
                {
                    return "Unknown";
                }
            }
        }

        /// <summary>
        /// Matches the drive name exactly, so the caller must pass a root in the form
        /// Path.GetPathRoot returns, such as "C:\". A drive that is missing or not ready yields -1,
        /// which never passes the free-space threshold.
        /// </summary>
        private long GetTotalFreeSpace(string driveName)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.AvailableFreeSpace;
                }
            }
            return -1;
        }
        /// <summary>
        /// Strips the extension of the zip path. For example, a temp path ending in
        /// "mapsUpdates\4.3.0.zip" gives a folder ending in "mapsUpdates\4.3.0". It is only
        /// meaningful after StartDownload has set downloadZipPath.
        /// </summary>
        private string DownloadFolderPath
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(this.downloadZipPath),
                    Path.GetFileNameWithoutExtension(this.downloadZipPath));
            }
        }

        public Version NewVersion { get; private set; }

        public string NewVersionId { get; private set; }

        public Version CurrentVersion
        {
            get
            {
                var fullVersion =
                    new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
                return new Version(fullVersion.Major, fullVersion.Minor, fullVersion.Build);
            }
        }

        public bool IsConfigEnabled
        {
            get
            {
                // Boolean.Parse accepts only "true" or "false", ignoring case. A missing key or
                // any other text throws instead of returning false.
                return Boolean.Parse(ConfigurationManager.AppSettings["EnableAutoUpdate"]);
            }
        }

        public bool IsLicenseEnabled
        {
            get
            {
                return LicenseService.IsInternalLicenseAvailable;
            }
        }

        public bool IsEnabledByUser
        {
            get
            {
                return
                    ConfigurationService.GetSettings<IAutoUpdateSettings>().IsAutoUpdateEnabledByUser;
            }
            // Acts only when the value really changes. It persists the setting and then either
            // re-runs Initialize, whose other gates can still keep the service stopped, or stops
            // it. Enabling runs the first update check synchronously on the setter's thread, which
            // can include waiting for a download.
            set
            {
                var settings = ConfigurationService.GetSettings<IAutoUpdateSettings>();
                if (settings.IsAutoUpdateEnabledByUser != value)
                {
                    Log.Info($"Changing IsEnabledByUser to {value}");
                    ConfigurationService.GetSettings<IAutoUpdateSettings>().IsAutoUpdateEnabledByUser = value;
                    ConfigurationService.SaveSettings();
                    if (value)
                    {
                        Initialize();
                    }
                    else
                    {
                        StopService();
                    }
                }
            }
        }

        private bool isUpdateAvailable;

        /// <summary>
        /// The setter raises IsUpdateAvailableChanged on every assignment, even when the value is
        /// unchanged. Handlers run on whichever thread assigned it: the startup task, the cron
        /// thread or the WebClient completion.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get
            {
                return isUpdateAvailable;
            }
            set
            {
                isUpdateAvailable = value;
                if (IsUpdateAvailableChanged != null)
                {
                    IsUpdateAvailableChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsUpdateAvailableChanged;

        private bool isUpdateReady;

        public bool IsUpdateReady
        {
            get
            {
                return isUpdateReady;
            }

            set
            {
                isUpdateReady = value;
                if (IsUpdateReadyChanged != null)
                {
                    IsUpdateReadyChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler IsUpdateReadyChanged;

        private readonly CronDaemon cronDaemon = new CronDaemon();

        private string cronUpdatePattern;
        /// <summary>
        /// Holds "&lt;version&gt;.zip" downloads and the "&lt;version&gt;" folders they are
        /// unpacked into.
        /// </summary>
        private string tempFolder = Path.Combine(Path.GetTempPath(), "mapsUpdates");

        private string downloadZipPath;
        private double progress;

        /// <summary>
        /// Signalled once per download attempt, either by StartDownload when the version is already
        /// unpacked or by the completion handler's finally block. DownloadUpdate waits on it.
        /// </summary>
        private readonly AutoResetEvent downloadFinished = new AutoResetEvent(false);

        /// <summary>
        /// Initialization runs on a task so that the WMI, license and REST calls do not block
        /// whoever creates the service.
        /// </summary>
        public AutoUpdateService()
        {
            Task.Factory.StartNew(this.Initialize);
        }

        private WebClient downloadClient;

        /// <summary>
        /// The first gate that fails logs why and returns, leaving no timer running. Automation
        /// runs are tested before any configuration is read.
        /// </summary>
        private void Initialize()
        {
            if (AutomationStateService.IsThisAnAutomationRun)
            {
                Log.Trace("AutoUpdateService not available. This instance of maps is an automation ui test");
                return;
            }
            if (!IsConfigEnabled)
            {
                Log.Trace("AutoUpdateService not available. Disabled in config");
                return;
            }
            if (!IsLicenseEnabled)
            {
                Log.Trace("AutoUpdateService not available. Disabled by Internal License not available");
                return;
            }
            if (!IsEnabledByUser)
            {
                Log.Trace("AutoUpdateService not available. Disabled by user in settings");
                return;
            }
            StartService();
        }

        /// <summary>
        /// The cron job is registered before the first check, so hourly checks continue even if
        /// this first one fails or finds nothing. Cleaning runs before checking so that an old
        /// download is not mistaken for a ready update.
        /// </summary>
        private void StartService()
        {
            Log.Trace("Starting AutoUpdateService...");
            Log.Trace($"Current version is {CurrentVersion}");
            this.SetupCron();
            this.CleanTempDirectory();
            this.CheckForUpdate();
        }

        /// <summary>
        /// Stopping the daemon also aborts any check thread that is in progress. Clearing both
        /// flags raises both change events.
        /// </summary>
        private void StopService()
        {
            Log.Trace("Stopping AutoUpdateService...");
            cronDaemon.Stop();
            IsUpdateAvailable = false;
            IsUpdateReady = false;
        }

        /// <summary>
        /// A folder named after the current version belongs to an update that is already installed,
        /// so it is removed. If more than two version folders remain after that, the whole temp
        /// folder is emptied and recreated. Only directories count toward that limit, not zip
        /// files.
        /// </summary>
        private void CleanTempDirectory()
        {
            Directory.CreateDirectory(tempFolder);
            string toDelete = Directory.GetDirectories(tempFolder).FirstOrDefault(dir => Path.GetFileName(dir) == CurrentVersion.ToString());
            if (toDelete != null)
            {
                Log.Trace("Cleaning up setup for current version " + toDelete);
                Directory.Delete(toDelete, true);
            }

            if (Directory.GetDirectories(tempFolder).Length > 2)
            {
                Log.Trace("Cleaning up maps update temp directory...");
                Directory.Delete(tempFolder, true);
                Directory.CreateDirectory(tempFolder);
            }
        }

        private string ClientUri
        {
            get
            {
                return ConfigurationManager.AppSettings["MapsServerAddress"] ?? "http://192.168.0.2:3003";
            }
        }

        /// <summary>
        /// Each call builds a new client. The 3000 ms timeout applies to the REST version request,
        /// while StartDownload uses this client only to copy its proxy into the WebClient.
        /// </summary>
        private RestClient createClient()
        {
            RestClient client = new RestClient(this.ClientUri);
            if (this.InternetService.UseProxy)
            {
                client.Proxy = this.InternetService.GetProxy();
            }
            client.Timeout = 3000;
            return client;
        }

        private void SetupCron()
        {
            this.GenerateCronUpdatePattern();
            cronDaemon.AddJob(cronUpdatePattern,
                () =>
                {
                    this.CheckForUpdate();
                });
            cronDaemon.Start();
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the minute is between 0 and 58. Choosing it per
        /// start spreads clients over the hour; a value of 17, for example, gives "17 * * * *",
        /// which fires at 17 minutes past every hour.
        /// </summary>
        private void GenerateCronUpdatePattern()
        {
            int mins = (new Random()).Next(0, 59);
            cronUpdatePattern = $"{mins} * * * *";
            Log.Trace("Cron pattern is " + cronUpdatePattern);
        }

        /// <summary>
        /// Returns true whenever a newer version was found and nothing threw, even when low disk
        /// space skipped the download or the download failed. If the server request failed,
        /// NewVersion keeps its earlier value, and a null NewVersion compares as not newer.
        /// </summary>
        public bool CheckForUpdate()
        {
            try
            {
                Log.Trace("Checking for update...");
                if (InternetService.IsInternetAvailable)
                {
                    CheckLatestVersion();
                    Log.Info($"Latest version is {NewVersion}. Current version is {CurrentVersion}");
                    if (NewVersion > CurrentVersion)
                    {
                        IsUpdateAvailable = true;
                        // If there is enough space, DownloadUpdate blocks this thread until the
                        // download completes or fails.
                        if (CheckFreeDiskSpace())
                        {
                            DownloadUpdate();
                        }
                        else
                        {
                            Log.Warning("Not updating as there is not enough free space available");
                        }
                    }
                    else
                    {
                        IsUpdateAvailable = false;
                        IsUpdateReady = false;
                        Log.Trace("Nothing to update to");
                        return false;
                    }
                }
                else
                {
                    Log.Trace("Not checking for update as there is no internet access. (Access to " + ClientUri + ")");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to check for update", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks at the drive that holds the executing assembly. It requires more than
        /// 2,000,000,000 bytes free, so a drive with exactly that much, or a drive that is not
        /// found, fails the test.
        /// </summary>
        private bool CheckFreeDiskSpace()
        {
            string localBaseDir = System.IO.Path.GetPathRoot(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if (GetTotalFreeSpace(localBaseDir) > 2000000000)
            {
                return true;
            }
            return false;
        }

        private void DownloadUpdate()
        {
            Log.Info("Downloading latest version");
            // Started on a pool thread, so that its completion is not posted to the calling (UI)
            // thread, which waits for it below.
            Task.Run(() => StartDownload(Path.Combine(tempFolder, $"{NewVersion}.zip"))).GetAwaiter().GetResult();
            // Any outcome, failure included, releases the wait here. IsUpdateReady, not this log
            // line, tells whether the update can be installed.
            downloadFinished.WaitOne();
            Log.Info($"Download finished. Update to version {NewVersion} is ready");
        }

        /// <summary>
        /// downloadZipPath is set first because DownloadFolderPath is derived from it. An existing
        /// unpacked folder for this version counts as ready and skips the download. The temp folder
        /// is created before the download because WebClient does not create directories. The URI
        /// uses the server's version id, not the version number.
        /// </summary>
        private void StartDownload(string path)
        {
            downloadZipPath = path;
            if (Directory.Exists(DownloadFolderPath))
            {
                Log.Trace($"Version {NewVersion} already downloaded");
                IsUpdateReady = true;
                downloadFinished.Set();
                return;
            }
            Log.Trace("Downloading...");
            downloadClient = new WebClient();
            RestClient client = this.createClient();
            downloadClient.Proxy = client.Proxy;
            downloadClient.DownloadProgressChanged += client_DownloadProgressChanged;
            downloadClient.DownloadFileCompleted += client_DownloadFileCompleted;
            string uri = $"{this.ClientUri}/api/maps/versions/{this.NewVersionId}/installer";
            Directory.CreateDirectory(tempFolder);
            downloadClient.DownloadFileAsync(new Uri(uri), path);
            Log.Info("Starting download " + uri + " to " + path);
        }

        /// <summary>
        /// Logs only when the whole-number percentage changes. For example, progress going from
        /// 41.7 to 42.1 logs "42%" once, and 42.1 to 42.9 logs nothing. Progress is compared before
        /// being updated, so the comparison is always against the previous event.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesIn = double.Parse(e.BytesReceived.ToString());
            double totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            double percentage = (bytesIn / totalBytes) * 100;
            if ((int)percentage != (int)Progress)
            {
                Log.Trace($"Downloaded {int.Parse(Math.Truncate(percentage).ToString())}% - "
                    + e.BytesReceived.ToString() + " of " + e.TotalBytesToReceive.ToString() + "B");
            }
            this.Progress = percentage;
        }

        /// <summary>
        /// The setter raises ProgressChanged on every download progress event, on the WebClient's
        /// callback thread.
        /// </summary>
        public double Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                this.progress = value;
                if (this.ProgressChanged != null)
                {
                    this.ProgressChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ProgressChanged;

        /// <summary>
        /// The client is disposed before the result is inspected. A cancelled download is dropped
        /// silently and an error is logged; both returns still pass through finally, so the waiting
        /// thread is released. On success the zip is unpacked and deleted. The update is ready only
        /// if an .exe sits at the top of the folder or in the fixed subfolder; otherwise both flags
        /// are cleared.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                downloadClient?.Dispose();
                downloadClient = null;
                if (e.Cancelled || e.Error != null)
                {
                    if (!e.Cancelled)
                    {
                        Log.Error("Failed to update", e.Error);
                    }
                    return;
                }

                Log.Info("Download completed. Unzipping " + downloadZipPath + " to " + this.DownloadFolderPath);
                ZipFile.ExtractToDirectory(downloadZipPath, DownloadFolderPath);
                Log.Info("Deleting zip file " + downloadZipPath);
                File.Delete(downloadZipPath);
                // EnumerateFiles searches only that one directory, not its subdirectories, which
                // is why the fixed subfolder is searched separately.
                IEnumerable<string> files = Directory.EnumerateFiles(Path.Combine(new string[] { DownloadFolderPath }), "*.exe");
                if (!files.Any())
                {
                    files = Directory.EnumerateFiles(Path.Combine(new string[] { DownloadFolderPath, "Maps_release64_cd" }), "*.exe");
                }
                if (files.Any())
                {
                    IsUpdateReady = true;
                }
                else
                {
                    Log.Error("Failed downloading update as the downloaded file does not have executables");
                    IsUpdateReady = false;
                    IsUpdateAvailable = false;
                }
            }
            catch (Exception ex)
            {
                IsUpdateReady = false;
                Log.Error("Failed to update", ex);
            }
            finally
            {
                downloadFinished.Set();
            }
        }

        /// <summary>
        /// Reads the app setting as Base64 and interprets the bytes as UTF-16 text. A missing
        /// setting makes Convert.FromBase64String throw, and Update does not catch that. The
        /// password property below works the same way.
        /// </summary>
        private String AutoUpdatePriviledgedUser
        {
            get
            {
                String newUsername = ConfigurationManager.AppSettings["AutoUpdatePriviledgedUser"];
                return Encoding.Unicode.GetString(Convert.FromBase64String(newUsername));
            }
        }

        private String AutoUpdatePriviledgedPassword
        {
            get
            {
                String newPassword = ConfigurationManager.AppSettings["AutoUpdatePriviledgedPassword"];
                return Encoding.Unicode.GetString(Convert.FromBase64String(newPassword));
            }
        }

        /// <summary>
        /// Throws unless a download has been marked ready. It uses the same two-step search as the
        /// completion handler and takes the first .exe found. It tries the configured account and
        /// falls back to the current user only when that start fails with a Win32Exception. It does
        /// not wait for the installer, and then exits with code 0 so that setup can replace the
        /// running files.
        /// </summary>
        public void Update()
        {
            Log.Info($"Installing Maps {NewVersion} ...");
            if (!IsUpdateReady)
            {
                throw new ApplicationException("Update is not ready");
            }

            //find installer
            IEnumerable<String> files = Directory.EnumerateFiles(Path.Combine(new string[] { DownloadFolderPath }), "*.exe");
            if (!files.Any())
            {
                files = Directory.EnumerateFiles(Path.Combine(new string[] { DownloadFolderPath, "Maps_release64_cd" }), "*.exe");
            }
            String installerPath = files.First();

            if (!this.StartProcessAsUser(installerPath, this.AutoUpdatePriviledgedUser, this.AutoUpdatePriviledgedPassword))
            {
                Process.Start(installerPath, " /SILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL");
            }
            IsUpdateReady = false;
            Log.Trace("Exiting Maps process to allow Setup to succeed");
            Environment.Exit(0);
        }

        /// <summary>
        /// UseShellExecute must be false for UserName and Password to take effect. The password is
        /// copied character by character into a SecureString. It returns true as soon as the
        /// process starts, not when it finishes. Only Win32Exception, such as a logon failure,
        /// yields false; other exceptions reach Update.
        /// </summary>
        private bool StartProcessAsUser(string executable, String username, String password)
        {
            try
            {
                var proc = new Process();
                var securePassword = new SecureString();

                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = executable;
                proc.StartInfo.Arguments = " /SILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL";

                proc.StartInfo.Domain = "";
                proc.StartInfo.UserName = username;

                for (int i = 0; i < password.Length; i++)
                {
                    securePassword.AppendChar(password[i]);
                }

                proc.StartInfo.Password = securePassword;
                proc.Start();
                return true;
            }
            catch (Win32Exception win32Exception)
            {
                Log.Warning("Failed to start process as user " + username, win32Exception);
                return false;
            }
        }

        /// <summary>
        /// For a GET request, RestSharp sends these parameters in the query string. A successful
        /// response sets both NewVersionId and NewVersion. A 404 means nothing has been released,
        /// and any other failure only logs, leaving both values unchanged. A version string that
        /// does not parse throws, and CheckForUpdate catches it.
        /// </summary>
        private void CheckLatestVersion()
        {
            Log.Info("Getting latest available version...");
            RestRequest request = new RestRequest("/api/maps/versions/latest", Method.GET);
            request.AddParameter("hostname", Environment.MachineName);
            request.AddParameter("username", this.UserName);
            request.AddParameter("version", this.CurrentVersion);
            IRestResponse<Response> response = createClient().Get<Response>(request);
            if (response.IsSuccessful)
            {
                NewVersionId = response.Data.id;
                NewVersion = response.Data.Version;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Log.Info("No released version available");
            }
            else
            {
                Log.Warning("Failed to get latest released version", response.ErrorException);
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        ~AutoUpdateService()
        {
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// The lower-case property names match the server's JSON fields for deserialization. Version
    /// parses the string on every access; for example, "4.3.0" gives 4.3.0.
    /// </summary>
    class Response
    {
        public String version { get; set; }
        public Version Version
        {
            get { return System.Version.Parse(version); }
        }
        public String id { get; set; }
    }
}
