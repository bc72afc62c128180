// Stand-in for the plug-in SDK's record of the microscope a layer was made on (Maps.Plugins.DataTypes).
using System;

namespace Maps.Plugins.DataTypes
{
    public class MicroscopeData
    {
        public string ComputerName { get; set; }
        public Guid PluginGuid { get; set; }
    }
}
