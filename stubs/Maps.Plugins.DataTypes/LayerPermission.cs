// Stand-in for the plug-in SDK's layer permission flags (Maps.Plugins.DataTypes).
using System;

namespace Maps.Plugins.DataTypes
{
    [Flags]
    public enum LayerPermission
    {
        None = 0,
        Viewing = 1,
        Manipulating = 2,
        Deleting = 4,
        Default = Viewing | Manipulating | Deleting,
        All = Default
    }
}
