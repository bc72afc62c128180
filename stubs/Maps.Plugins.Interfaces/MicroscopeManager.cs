// Stand-in for the plug-in SDK's microscope manager, which a microscope plug-in provides at run
// time: the contract with the members the services read, and a plain manager a host's part fills in.
using System;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces
{
    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }
        bool IsConnected { get; }
        string MicroscopeModel { get; }
        Version MicroscopeVersion { get; }
        Length Hfw { get; }
        string CurrentMode { get; }
        StagePosition CurrentStagePosition { get; }
    }

    public class MicroscopeManager : IMicroscopeManager
    {
        public Guid PluginGuid { get; set; }
        public bool IsConnected { get; set; }
        public string MicroscopeModel { get; set; }
        public Version MicroscopeVersion { get; set; }
        public Length Hfw { get; set; }
        public string CurrentMode { get; set; }
        public StagePosition CurrentStagePosition { get; set; }
    }
}
