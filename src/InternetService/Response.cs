/*
 * Empty type that serves only as the generic argument for the availability GET.
 */
namespace Maps.Plugins.Services.InternetService
{
    internal class Response
    {
    }
}
