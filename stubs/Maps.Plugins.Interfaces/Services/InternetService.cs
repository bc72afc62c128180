// Stand-in for the plug-in SDK's internet reachability contract.
using System.Net;

namespace Maps.Plugins.Interfaces.Services.InternetService
{
    public interface IInternetService
    {
        bool IsInternetAvailable { get; }
        bool UseProxy { get; }
        WebProxy GetProxy();
    }
}
