// Stand-in for the plug-in SDK's low disk-space guard contract; the guard is fetched under it and
// has no member that is called through it.
namespace Maps.Plugins.Interfaces.Services
{
    public interface IDiskSpaceMonitor
    {
    }
}
