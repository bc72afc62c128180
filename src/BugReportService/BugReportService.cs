/*
 * Creates and uploads bug reports. GenerateBugReport builds a zip through BugReport, and
 * SendReport posts it with RestSharp to the crash report server, deleting it after a successful
 * upload. CreateAndSendBugReport chains the two for automatic reports, skipping when a send is
 * already under way or no internet is available. A new RestClient is built for each send from
 * configuration and the internet service's proxy settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Principal;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Services.BugreportService;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using RestSharp;

namespace Maps.Plugins.Services.BugReportService
{
    public class BugReportService : IBugReportService
    {
        /// <summary>
        /// Replaced on every send by CreateClient, so configuration or proxy changes take effect
        /// with the next report.
        /// </summary>
        private RestClient client;

        private ILicenseService LicenseService
        {
            get { return MapsServices.GetService<ILicenseService>(); }
        }

        private IConfigurationService ConfigurationService
        {
            get { return MapsServices.GetService<IConfigurationService>(); }
        }

        private IInternetService InternetService
        {
            get { return MapsServices.GetService<IInternetService>(); }
        }

        private IIsSimulationService IsSimulationService
        {
            get { return MapsServices.GetService<IIsSimulationService>(); }
        }

        public bool IsOnlineBugReportAvailable => LicenseService.IsInternal && !IsSimulationService.IsSimulation;

        /// <summary>
        /// Same folder that BugReport uses when it is not saving to temp.
        /// </summary>
        public string UserBugReportsPath => Path.Combine(ConfigurationService.AppDataFullPath, ConfigurationManager.AppSettings["BugReportFolderName"]);

        /// <summary>
        /// The setting is parsed only when online reporting is available, because &amp;&amp;
        /// short-circuits; once parsed, a missing or non-boolean value makes bool.Parse throw.
        /// </summary>
        public bool IsOnlineBugReportEnabled => IsOnlineBugReportAvailable && bool.Parse(ConfigurationManager.AppSettings["IsOnlineBugReportEnabled"]);

        private bool IsSending { get; set; }

        public void CreateAndSendBugReport()
        {
            // IsSending stays set for the whole generate-and-send run and is cleared in finally,
            // so a call made during that run returns early.
            if (IsSending)
            {
                Log.Info("Not sending bug report as another is still being sent.");
                return;
            }
            if (!InternetService.IsInternetAvailable)
            {
                Log.Info("Not sending bug report as there is no internet access");
                return;
            }
            IsSending = true;
            try
            {
                // Saved to the temp folder and labelled as an automatic report.
                var reportPath = GenerateBugReport("Automatic report", true);
                SendReport(reportPath);
            }
            catch (Exception e)
            {
                Log.Error("Failed to send bug report", e);
            }
            finally
            {
                IsSending = false;
            }
        }

        public void SendReport(string reportPath)
        {
            try
            {
                DoSendReport(reportPath);

                // Reached only when DoSendReport did not throw, so a failed upload leaves the zip
                // on disk.
                if (File.Exists(reportPath))
                {
                    File.Delete(reportPath);
                }
            }
            catch (Exception e)
            {
                //Known to happen if internet is unreachable or if problems with network.
                Log.Warning("Failed to send bug report", e);
            }
        }

        /// <summary>
        /// Posts a multipart form with the host name, the Windows account name and the zip as file
        /// field "crash"; a non-successful response becomes an exception carrying RestSharp's
        /// error.
        /// </summary>
        private void DoSendReport(string reportPath)
        {
            var request = new RestRequest("maps/crashes", Method.POST);
            request.AddParameter("hostname", Environment.MachineName);
            using var identity = WindowsIdentity.GetCurrent();
            request.AddParameter("username", identity.Name);
            request.AddFile("crash", reportPath);
            CreateClient();

            var response = client.Execute<Response>(request);

            if (response.IsSuccessful)
            {
                // Data is the response body deserialized into Response.
                Log.Info("Crash report sent and saved under id " + response.Data.id);
            }
            else
            {
                throw new Exception("Error while sending report.", response.ErrorException);
            }
        }

        private void CreateClient()
        {
            // Falls back to a built-in address when the setting is absent; "/api" is appended, so
            // the request goes to <base>/api/maps/crashes.
            var baseUrl = (ConfigurationManager.AppSettings["CrashReportServerAddress"] ?? "https://crashreports.example:3003") + "/api";
            client = new RestClient(baseUrl);

            if (InternetService.UseProxy)
            {
                client.Proxy = InternetService.GetProxy();
            }

            client.Timeout = 3000; //maximum time in ms that is allowed to send bug report. (But the user can continue to use maps).
        }

        public string GenerateBugReport(string comment = "", bool saveToTemp = false)
        {
            Log.Info("Creating bug report...");

            var reportPath = new BugReport(comment) { SaveToTemp = saveToTemp }.Generate();
            Log.Info("Bug report created at " + reportPath);
            return reportPath;
        }
    }

    /// <summary>
    /// Receives the identifier that the server returns, which is logged after a successful upload.
    /// </summary>
    class Response
    {
        public string id { get; set;}
    }
}
