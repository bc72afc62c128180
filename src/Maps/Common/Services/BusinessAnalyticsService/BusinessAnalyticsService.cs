/*
 * Sends usage analytics to Google Analytics through a SimpleTracker, gated by a license check and
 * a saved opt-out setting. Each public Track method queues its work with Task.Run. The matching Do
 * method rechecks IsEnabled, builds the hit, starts the tracker call and hands the resulting task
 * to AwaitTrack. When a hit comes back with an exception, AwaitTrack flips UseProxy, which swaps
 * the tracker's HttpClient so the next hit takes the other network route. Performance timings
 * arrive through an event on the performance logging service, subscribed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Interfaces;
using GoogleAnalyticsTracker.Core;
using GoogleAnalyticsTracker.Core.TrackerParameters;
using GoogleAnalyticsTracker.Simple;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Services.Properties;

namespace Maps.Common.Services.BusinessAnalyticsService
{
    public class BusinessAnalyticsService : IBusinessAnalyticsService, IDisposable
    {
        /// <summary>
        /// These services are looked up from MapsServices on every access, so each read of
        /// IsEnabled or IsAvailable queries the current service instances.
        /// </summary>
        private ILicenseService LicenseService => MapsServices.GetService<ILicenseService>();
        private IConfigurationService ConfigurationService => MapsServices.GetService<IConfigurationService>();
        private IPerformanceLoggingService PerformanceLoggingService =>
            MapsServices.GetService<IPerformanceLoggingService>();
        private IPerseusApplication PerseusApplication =>
            MapsServices.GetService<IPerseusApplication>();
        /// <summary>
        /// Created by CreateTracker when analytics is enabled; RecreateHttpClient changes its
        /// HttpClient in place.
        /// </summary>
        private SimpleTracker tracker;
        /// <summary>
        /// Starts false, so the first hits go direct; AwaitTrack toggles it after each failed hit.
        /// </summary>
        private bool useProxy;

        /// <summary>
        /// Analytics is offered only for internal licenses; IsEnabled folds this check in.
        /// </summary>
        public bool IsAvailable => LicenseService.IsInternal;

        public bool IsEnabled
        {
            // True only when the setting is not disabled and the license is internal, e.g. a user
            // who has opted in but holds an external license gets false.
            get => !ConfigurationService.GetSettings<IBusinessAnalyticsSettings>().IsBusinessAnalyticsDisabled && IsAvailable;
            set
            {
                var shouldBeDisabled = !value;
                var isDisabledInSettings =
                    ConfigurationService.GetSettings<IBusinessAnalyticsSettings>().IsBusinessAnalyticsDisabled;
                // Acts only when the stored flag differs, so assigning the current value again
                // neither saves settings nor touches the tracker.
                if (isDisabledInSettings != shouldBeDisabled)
                {
                    Log.Info($"[Business Analytics] Changing IsEnabled to {IsEnabled}");
                    ConfigurationService.GetSettings<IBusinessAnalyticsSettings>().IsBusinessAnalyticsDisabled = shouldBeDisabled;
                    ConfigurationService.SaveSettings();

                    // Enabling on a non-internal license still saves the setting but creates no
                    // tracker; disabling disposes the current tracker.
                    if (value == true && IsAvailable)
                    {
                        CreateTracker();
                    }
                    else
                    {
                        tracker?.Dispose();
                    }
                }
            }
        }

        public BusinessAnalyticsService()
        {
            Log.Info("[Business Analytics] Starting...");
            Log.Info($"[Business Analytics] Analytics IsEnabled is {IsEnabled}");
            if (IsEnabled)
            {
                CreateTracker();
            }
            // Subscribed whether or not analytics is enabled, so enabling it later starts
            // reporting timings; DoTrackPerformance rechecks IsEnabled on each event.
            PerformanceLoggingService.PerformanceEntryLogged += PerformanceLoggingService_PerformanceEntryLogged;
            Log.Info("[Business Analytics] Started");
        }

        private void PerformanceLoggingService_PerformanceEntryLogged(object sender, Rendario.Applications.Perseus.Base.Types.EventArgs<PerformanceLogEntry> e)
        {
            // Forwards each finished entry's tag and elapsed time as a user timing hit.
            TrackPerformance(e.Data.Tag, e.Data.ElapsedTime);
        }

        private string TrackingId => "<google-analytics-tracking-id>";

        private void CreateTracker()
        {
            Log.Info($"[Business Analytics] Creating Simple Google Analytics tracker with id {TrackingId}");
            // Reports the OS platform and version to the tracker as the user environment.
            var userPlatformEnvironment = new SimpleTrackerEnvironment(Environment.OSVersion.Platform.ToString(),
                Environment.OSVersion.Version.ToString(), Environment.OSVersion.VersionString);
            this.tracker = new SimpleTracker(TrackingId, userPlatformEnvironment);
        }

        public void TrackScreenView(string screenName)
        {
            // Runs the hit on the thread pool so the caller does not wait on the network; failures
            // are logged inside the worker.
            Task.Run(() =>
            {
                DoTrackScreenView(screenName);
            });
        }
        private void DoTrackScreenView(string screenName)
        {
            try
            {
                if (IsEnabled)
                {
                    // The page path is the screen name with a leading slash, e.g. "Settings"
                    // becomes "/Settings"; no custom dimensions are sent.
                    var track = tracker.TrackPageViewAsync(screenName, $"/{screenName}",
                        new Dictionary<int, string>());
                    AwaitTrack(track);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to track screen view", e);
            }
        }

        public void TrackAction(string name, Category category, string label = null, Int64 value = 0)
        {
            Task.Run(() =>
            {
                DoTrackAction(name, category, label, value);
            });
        }

        private void DoTrackAction(string name, Category category, string label, long value)
        {
            try
            {
                if (IsEnabled)
                {
                    var customDimensionIndex = 1;
                    var window = "Unknown";
                    // This runs on a thread-pool thread, so the window list is read through the
                    // WPF dispatcher that owns those objects. If no window is active the title
                    // becomes null, replacing "Unknown"; more than one active window makes
                    // SingleOrDefault throw, which the catch below logs.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        window = System.Windows.Application.Current.Windows.OfType<Window>()
                            .SingleOrDefault(x => x.IsActive)?.Title;
                    });

                    // Post-increment numbers the dimensions 1 and 2: dimension 1 is the active
                    // microscope model (null without a manager), dimension 2 the active window
                    // title.
                    var customDimensions = new Dictionary<int, string>()
                    {
                        {customDimensionIndex++, PerseusApplication.ActiveMicroscopeManager?.MicroscopeModel},
                        {customDimensionIndex++, window},
                    };
                    var track = tracker.TrackEventAsync(category.ToString(), name,
                        label, customDimensions, value);
                    AwaitTrack(track);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to track action", e);
            }
        }


        public void TrackPerformance(string actionName, TimeSpan time)
        {
            Task.Run(() =>
            {
                DoTrackPerformance(actionName, time);
            });
        }

        private void DoTrackPerformance(string actionName, TimeSpan time)
        {
            try
            {
                if (IsEnabled)
                {
                    UserTimings timings = new UserTimings
                    {
                        UserTimingVariable = actionName,
                        UserTimingTime = (long)time.TotalMilliseconds,
                    };
                    var track = tracker.TrackAsync(timings);

                    AwaitTrack(track);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to track action", e);
            }
        }

        public void TrackException(string message)
        {
            Task.Run(() =>
            {
                DoTrackException(message);
            });
        }

        private void DoTrackException(string message)
        {
            try
            {
                if (IsEnabled)
                {
                    // Only the message text is sent as the exception description.
                    ExceptionTracking exceptionTracking = new ExceptionTracking
                    {
                        Description = message,
                    };
                    var track = tracker.TrackAsync(exceptionTracking);

                    AwaitTrack(track);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to track action", e);
            }
        }

        /// <summary>
        /// Awaits the hit without blocking the worker that called it. A failed result toggles the
        /// proxy so the following hit tries the other route: a direct failure switches to the
        /// proxy, and a proxy failure switches back to direct.
        /// </summary>
        private async void AwaitTrack(Task<TrackingResult> track)
        {
            var result = await track;
            if (result.Exception != null)
            {
                Log.Info($"[Business Analytics] tracking failed with useProxy flag set to {this.UseProxy}");
                UseProxy = !UseProxy;
            }
        }

        public bool UseProxy
        {
            get => this.useProxy;
            // Every assignment rebuilds the tracker's HttpClient, even when the value is
            // unchanged.
            set
            {
                this.useProxy = value;
                this.RecreateHttpClient();
            }
        }

        private void RecreateHttpClient()
        {
            Log.Info($"[Business Analytics] Recreating Google Analytics tracker with useProxy set to {this.UseProxy}");
            // The handler always carries the proxy settings; its UseProxy flag decides whether
            // requests actually go through them.
            var handler = new HttpClientHandler
            {
                Proxy = new WebProxy("http://proxy.example:9008")
                {
                    Credentials = new NetworkCredential("<proxy-user>", "<proxy-password>")
                },
                UseProxy = this.UseProxy
            };
            // Only the client is replaced; the tracker object and its tracking id stay the same.
            this.tracker.HttpClient = new HttpClient(handler);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the tracker is released here; the performance event subscription stays in place.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Log.Info("[Business Analytics] Disposing of Google Analytics tracker");
                this.tracker?.Dispose();
            }
        }
    }
}
