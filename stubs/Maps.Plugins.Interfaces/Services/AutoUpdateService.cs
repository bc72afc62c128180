// Stand-in for the plug-in SDK's auto-update contract and its user setting.
using System;

namespace Maps.Plugins.Interfaces.Services.AutoUpdateService
{
    public interface IAutoUpdateService
    {
        bool IsLicenseEnabled { get; }
        Version NewVersion { get; }
        bool IsUpdateAvailable { get; }
        bool IsUpdateReady { get; }
        bool CheckForUpdate();
    }

    public interface IAutoUpdateSettings
    {
        bool IsAutoUpdateEnabledByUser { get; set; }
    }
}
