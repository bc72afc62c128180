/*
 * Determines whether the configured server answers a GET on /api, first directly and then through
 * a proxy built from app settings. The check runs on the first read of IsInternetAvailable. The
 * result, and whether the proxy was needed, are cached in fields, so later reads return the cached
 * flag without contacting the server again. Each assignment of the flag raises
 * IsInternetAvailableChanged, including the assignment made by the check itself.
 */
namespace Maps.Plugins.Services.InternetService
{
    using System;
    using System.Configuration;
    using System.Net;
    using System.Text;

    using Maps.Plugins.Interfaces.Services.InternetService;

    using RestSharp;

    /// <inheritdoc />
    public class InternetService : IInternetService
    {
        private bool isInternetAvailable;

        /// <summary>
        /// Created anew by SetupClient for the check; a proxy assigned after a failed direct call
        /// stays on it.
        /// </summary>
        private RestClient client;

        private bool isInitialized;

        private readonly object checkLock = new object();

        /// <inheritdoc/>
        public bool IsInternetAvailable
        {
            get
            {
                lock (this.checkLock)
                {
                    // isInitialized is never reset, so the check runs at most once per instance;
                    // the lock is released before the cached value is returned.
                    if (!this.isInitialized)
                    {
                        // Set before the check, so that a handler of the change event that reads
                        // this during the check gets the value just set; other threads wait here.
                        this.isInitialized = true;
                        this.CheckInternetAccess();
                    }
                }

                return this.isInternetAvailable;
            }

            // Raises the change event on every assignment, even when the value does not change. A
            // value set before the first read is overwritten by the check that read triggers.
            set
            {
                this.isInternetAvailable = value;
                this.IsInternetAvailableChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<EventArgs> IsInternetAvailableChanged;

        /// <summary>
        /// True only after the direct call failed and the proxied call succeeded; stays false when
        /// both fail.
        /// </summary>
        public bool UseProxy { get; private set; }

        public WebProxy GetProxy()
        {
            return new WebProxy
                       {
                           Address = new Uri(this.ProxyAddress),
                           Credentials =
                               new NetworkCredential(this.ProxyUser, this.ProxyPassword)
                       };
        }

        private string ProxyAddress => ConfigurationManager.AppSettings["AutoUpdateProxyAddress"];

        /// <summary>
        /// The setting holds Base64 text of UTF-16 bytes. A missing setting makes
        /// Convert.FromBase64String throw, as a missing address makes new Uri throw, which is why
        /// the caller of GetProxy catches exceptions.
        /// </summary>
        private string ProxyUser => Encoding.Unicode.GetString(
                                                   Convert.FromBase64String(
                                                       ConfigurationManager.AppSettings["SPCProxyUser"]));

        private string ProxyPassword => Encoding.Unicode.GetString(
                                                       Convert.FromBase64String(
                                                           ConfigurationManager.AppSettings["SPCProxyPassword"]));

        private void SetupClient()
        {
            var url = ConfigurationManager.AppSettings["MapsServerAddress"] ?? "http://192.168.0.2:3003";
            this.client = new RestClient(url);
            // RestSharp reads this in milliseconds, so each of the at most two requests waits up
            // to three seconds.
            this.client.Timeout = 3000;
        }

        private void CheckInternetAccess()
        {
            Log.Trace("Checking internet access...");
            var request = new RestRequest("/api",Method.GET);

            this.SetupClient();

            // Only IsSuccessful is read, which needs a completed transport and a 2xx status; the
            // empty Response type gives nothing to deserialize.
            var response = this.client.Get<Response>(request);
            if (!response.IsSuccessful)
            {
                Log.Trace("Failed direct internet access. Checking internet access with proxy...");
                try
                {
                    this.client.Proxy = this.GetProxy();
                }
                catch (Exception)
                {
                    // Without valid proxy settings there is no proxy to try.
                    this.IsInternetAvailable = false;
                    return;
                }
                response = this.client.Get<Response>(request);

                if (response.IsSuccessful)
                {
                    this.UseProxy = true;
                    Log.Trace("Got Proxy internet access");
                }

                this.IsInternetAvailable = response.IsSuccessful;
                return;
            }
   
            Log.Trace("Got direct internet access");

            this.UseProxy = false;
            this.IsInternetAvailable = true;
        }
    }
}
