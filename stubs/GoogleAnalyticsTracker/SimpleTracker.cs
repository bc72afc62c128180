// Stand-in for GoogleAnalyticsTracker.Simple/.Core (served by no registry here): a tracker that
// sends nothing over the network and keeps the hits it is sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using GoogleAnalyticsTracker.Core;
using GoogleAnalyticsTracker.Core.TrackerParameters;

namespace GoogleAnalyticsTracker.Core
{
    public class TrackingResult
    {
        public bool Success => Exception == null;
        public Exception Exception { get; set; }
    }
}

namespace GoogleAnalyticsTracker.Core.TrackerParameters
{
    public abstract class GeneralParameters
    {
    }

    public class UserTimings : GeneralParameters
    {
        public string UserTimingVariable { get; set; }
        public long? UserTimingTime { get; set; }
    }

    public class ExceptionTracking : GeneralParameters
    {
        public string Description { get; set; }
    }
}

namespace GoogleAnalyticsTracker.Simple
{
    public class SimpleTrackerEnvironment
    {
        public SimpleTrackerEnvironment(string osPlatform, string osVersion, string osVersionString)
        {
            OsPlatform = osPlatform;
            OsVersion = osVersion;
            OsVersionString = osVersionString;
        }

        public string OsPlatform { get; }
        public string OsVersion { get; }
        public string OsVersionString { get; }
    }

    public class SimpleTracker : IDisposable
    {
        public SimpleTracker(string trackingAccount, SimpleTrackerEnvironment environment)
        {
            TrackingAccount = trackingAccount;
            Environment = environment;
        }

        public string TrackingAccount { get; }
        public SimpleTrackerEnvironment Environment { get; }
        public HttpClient HttpClient { get; set; }

        /// <summary>Every hit sent, in order: a page view, an event or the parameters object.</summary>
        public ConcurrentQueue<object> Hits { get; } = new ConcurrentQueue<object>();

        public Task<TrackingResult> TrackPageViewAsync(string pageTitle, string pageUrl, IDictionary<int, string> customDimensions) =>
            Keep(new { pageTitle, pageUrl, customDimensions });

        public Task<TrackingResult> TrackEventAsync(string category, string action, string label, IDictionary<int, string> customDimensions, long value) =>
            Keep(new { category, action, label, customDimensions, value });

        public Task<TrackingResult> TrackAsync(GeneralParameters parameters) => Keep(parameters);

        /// <summary>
        /// The library's tracker posts each hit over HTTP; this one only queues it and returns a
        /// successful result at once, and never uses HttpClient except to dispose it.
        /// </summary>
        private Task<TrackingResult> Keep(object hit)
        {
            Hits.Enqueue(hit);
            return Task.FromResult(new TrackingResult());
        }

        public void Dispose()
        {
            HttpClient?.Dispose();
        }
    }
}
