// Stand-in for the host application's interfaces (Rendario.Applications.Perseus.Interfaces) around the
// application itself: its facts, the user interface settings, the containers of plug-in controls and
// menus, and the project save events.
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Controls;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplicationInfo
    {
        Version Version { get; }
        bool IsOfflineViewer { get; }
        /// <summary>The platform the program runs for; "Offline" for the offline program.</summary>
        string CurrentPlatform { get; }
    }

    public class PerseusApplicationInfo : IPerseusApplicationInfo
    {
        public Version Version { get; set; }
        public bool IsOfflineViewer { get; set; }
        public string CurrentPlatform { get; set; } = string.Empty;
    }

    public interface IUserInterfaceSettings
    {
        bool TilesXYLocked { get; set; }
        bool TileHFWLocked { get; set; }
        bool TotalHFWLocked { get; set; }
    }

    public class UserInterfaceSettings : IUserInterfaceSettings
    {
        public bool TilesXYLocked { get; set; }
        public bool TileHFWLocked { get; set; }
        public bool TotalHFWLocked { get; set; }
    }

    /// <summary>The controls and actions plug-ins added, as the host asks for them by type.</summary>
    public interface IUIPluginContainer
    {
        IList<T> GetControlInterfaces<T>();
        IList<System.Windows.Controls.Control> GetControls<T>();
        IList<T> GetActions<T>();
    }

    /// <summary>The plug-ins' menu entries, as the host's menus ask for them.</summary>
    public interface IMenuPluginContainer
    {
        IList<IMenuItem> GetItemsForMenu(string menuName, Guid menuGuid);
        void ReleaseItemsForMenu(string menuName, IList<IMenuItem> items);
    }

    public class CurrentProjectWillBeSavedEventArgs : EventArgs
    {
        public CurrentProjectWillBeSavedEventArgs(PerseusProject currentProject) { CurrentProject = currentProject; }

        public PerseusProject CurrentProject { get; }
    }

    public class CurrentProjectHasBeenSavedEventArgs : EventArgs
    {
        public CurrentProjectHasBeenSavedEventArgs(PerseusProject currentProject) { CurrentProject = currentProject; }

        public PerseusProject CurrentProject { get; }
    }
}
