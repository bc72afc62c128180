// Stand-in for the plug-in SDK's selection mode contract (Maps.Plugins.Interfaces.Services), which
// ISelectionServiceHandler extends; no member of it is called here.
namespace Maps.Plugins.Interfaces.Services
{
    public interface ISelectionModeToggle
    {
    }
}
