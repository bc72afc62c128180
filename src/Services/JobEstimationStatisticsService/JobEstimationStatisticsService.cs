/*
 * Sends job run-time statistics to a statistics server over HTTP, but only when every gate in
 * IsAvailable passes. LogJobRuntime returns at once and does the work on a background task. That
 * task adds microscope and application details to the caller's parameters, posts them as form
 * fields, and logs the server's reply. Every dependency is resolved from MapsServices on each
 * access rather than stored. The constructor also starts a background task that only logs which
 * gates are closed. A new REST client is built for every send.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.InternetService;
using Maps.Plugins.Interfaces.Services.IsSimulationService;
using Maps.Plugins.Interfaces.Services.JobEstimationStatisticsService;
using Maps.Plugins.Services.Services.AutomationStateService;
using Newtonsoft.Json.Linq;
using RestSharp;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Services.Services.JobEstimationStatisticsService
{
    public class JobEstimationStatisticsService : IJobEstimationStatisticsService
    {
        #region members
        private RestClient client;
        #endregion
        #region Service properties

        /// <summary>
        /// Resolved anew on every read, so the service used is whatever is registered at that
        /// moment.
        /// </summary>
        private ILicenseService LicenseService
        {
            get { return MapsServices.GetService<ILicenseService>(); }
        }

        private IInternetService InternetService
        {
            get { return MapsServices.GetService<IInternetService>(); }
        }

        private IPerseusApplication PerseusApplication
        {
            get { return MapsServices.GetService<IPerseusApplication>(); }
        }

        private IIsSimulationService IsSimulationService => MapsServices.GetService<IIsSimulationService>();

        private IAutomationStateService AutomationStateService
        {
            get { return MapsServices.GetService<IAutomationStateService>(); }
        }

        #endregion

        /// <summary>
        /// All four gates must hold, checked in this order with short-circuiting; reading
        /// IsSimulation for the first time can block until plugins are marked initialized.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return LicenseService.IsInternalLicenseAvailable && !AutomationStateService.IsThisAnAutomationRun &&
                       !IsSimulationService.IsSimulation && InternetService.IsInternetAvailable;
            }
        }


        /// <summary>
        /// Starts Initialize on a background task so the constructor does not wait on the
        /// simulation check.
        /// </summary>
        public JobEstimationStatisticsService()
        {
            Task.Factory.StartNew(Initialize);
        }

        /// <summary>
        /// Only writes trace messages; it sets no state, and availability is re-evaluated on each
        /// send.
        /// </summary>
        void Initialize()
        {
            if (!LicenseService.IsInternalLicenseAvailable)
            {
                Log.Trace("Not available. Not on internal network");
            }

            if (AutomationStateService.IsThisAnAutomationRun)
            {
                Log.Trace("Not available. Launched by UI automation");
            }

            if (IsSimulationService.IsSimulation)
            {
                Log.Trace("Not available. Running in simulation");
            }

            if (!InternetService.IsInternetAvailable)
            {
                Log.Trace("Not available. No Internet");
            }
        }

        /// <summary>
        /// Fire-and-forget: the caller gets no result, and jobParameters is modified later on
        /// another thread, so the caller should not reuse or change that object.
        /// </summary>
        public void LogJobRuntime(string jobName, JObject jobParameters, TimeSpan jobRunTime)
        {
            Task.Factory.StartNew(() => DoLogJobRuntime(jobName, jobParameters, jobRunTime));
        }

        private void DoLogJobRuntime(string jobName, JObject jobParameters, TimeSpan jobRunTime)
        {
            try
            {
                // With no active microscope manager, each null-conditional chain, including the
                // ToString and Meters accesses, yields null for its key.
                jobParameters["microscopeModel"] = PerseusApplication.ActiveMicroscopeManager?.MicroscopeModel;
                jobParameters["MicroscopeVersion"] = PerseusApplication.ActiveMicroscopeManager?.MicroscopeVersion.ToString();
                jobParameters["Hfw"] = PerseusApplication.ActiveMicroscopeManager?.Hfw.Meters;
                jobParameters["CurrentMode"] = PerseusApplication.ActiveMicroscopeManager?.CurrentMode;
                jobParameters["ActiveMicroscopeManagerGuid"] = PerseusApplication.ActiveMicroscopeManager?.PluginGuid;
                // The version comes from the file version of the assembly that contains this code.
                var mapsVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                var mapsVersion = mapsVersionInfo.FileVersion;
                jobParameters["MapsVersion"] = mapsVersion;

                // The parameters are filled in before this check, so the caller's object is
                // changed even when nothing is sent.
                if (IsAvailable)
                {
                    var request = new RestRequest("/api/maps/jobs", Method.POST);
                    request.AddParameter("name", jobName);
                    request.AddParameter("parameters", jobParameters.ToString());
                    // The run time is sent as a total in milliseconds; for example, 2.5 seconds is
                    // sent as 2500.
                    request.AddParameter("runTime", jobRunTime.TotalMilliseconds);
                    // Replaces the client field on every send, picking up current configuration
                    // and proxy settings.
                    CreateClient();

                    // The JSON body is deserialized into Response, so the server is expected to
                    // return an object with a job property holding an id.
                    IRestResponse<Response> response = client.Execute<Response>(request);

                    if (response.IsSuccessful)
                    {
                        // If the body did not deserialize, Data is null here and the resulting
                        // exception is caught below.
                        Log.Trace("Job run time sent and saved under id "+response.Data.job.id);
                    }
                    else
                    {
                        Log.Warning("Error while sending job run time", response.ErrorException);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to send job statistics", ex);
            }
        }

        private void CreateClient()
        {
            // The server address comes from the MapsServerAddress app setting, with a fixed
            // fallback address when the key is absent.
            string baseUrl = System.Configuration.ConfigurationManager.AppSettings["MapsServerAddress"] ?? @"http://192.168.0.2:3003";
            client = new RestClient(baseUrl);

            if (InternetService.UseProxy)
            {
                client.Proxy = InternetService.GetProxy();
            }
            // RestSharp measures this timeout in milliseconds, so a request fails after three
            // seconds.
            client.Timeout = 3000;
        }
        
    }

    /// <summary>
    /// Property names are lower case to match the keys in the server's JSON reply.
    /// </summary>
    public class Response
    {
    	public ResponseJob job { get; set; }
    }

    public class ResponseJob
    {
    	public string id { get; set; }
        public ResponseJob(){}
    }

}
