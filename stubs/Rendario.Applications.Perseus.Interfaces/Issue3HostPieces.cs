// Stand-in for the host application's project, dialog, configuration and plug-in pieces
// (Rendario/Perseus): the contracts with only the members the services call, and plain pieces
// that do the work for a host's part.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The project that is open in the host.</summary>
    public class PerseusProject
    {
        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
        }

        /// <summary>The project's folder.</summary>
        public string FileSystemLocation { get; }

        /// <summary>Free bytes on the drive that holds the project's folder.</summary>
        public long GetAvailableDiskSpace() =>
            new DriveInfo(Path.GetPathRoot(Path.GetFullPath(FileSystemLocation))).AvailableFreeSpace;
    }

    public class TileData
    {
        public bool Acquired { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }
    }

    public class ProjectService : IProjectService
    {
        public PerseusProject CurrentProject { get; set; }
    }

    public class TileChangedEventArgs : EventArgs
    {
        public TileChangedEventArgs(TileData tileData, string propertyName)
        {
            TileData = tileData;
            PropertyName = propertyName;
        }

        public TileData TileData { get; }
        public string PropertyName { get; }
    }

    public interface IProjectWatcher
    {
        event EventHandler<TileChangedEventArgs> TileChanged;
    }

    public class ProjectWatcher : IProjectWatcher
    {
        public event EventHandler<TileChangedEventArgs> TileChanged;

        /// <summary>Tells the watchers that a property of a tile of the open project changed.</summary>
        public void OnTileChanged(TileData tileData, string propertyName) =>
            TileChanged?.Invoke(this, new TileChangedEventArgs(tileData, propertyName));
    }

    public interface IConfigurationService
    {
        /// <summary>The user's application data folder.</summary>
        string AppDataFullPath { get; }
        T GetSettings<T>();
        void SaveSettings();
    }

    /// <summary>Hands out the user settings and saves them as XML in the application data folder.</summary>
    public class ConfigurationService : IConfigurationService
    {
        public string AppDataFullPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimerel Scientific", "Maps");

        public UserSettings Settings { get; set; } = new UserSettings();

        public T GetSettings<T>() => (T)(object)Settings;

        public void SaveSettings()
        {
            Directory.CreateDirectory(AppDataFullPath);
            using (var stream = File.Create(Path.Combine(AppDataFullPath, "UserSettings.xml")))
            {
                new XmlSerializer(typeof(UserSettings)).Serialize(stream, Settings);
            }
        }
    }

    public interface IPluginFactory
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
        Version Version { get; }
    }

    public class PluginFactory : IPluginFactory
    {
        public Guid PluginGuid { get; set; }
        public string DisplayName { get; set; }
        public Version Version { get; set; }
    }

    public interface IPluginContainer
    {
        /// <summary>The loaded plug-in with this id, or null.</summary>
        IPluginFactory GetPlugin(Guid pluginGuid);
    }

    /// <summary>Holds the plug-ins a host's part has loaded.</summary>
    public class PluginContainer : IPluginContainer
    {
        public List<IPluginFactory> Plugins { get; } = new List<IPluginFactory>();

        public IPluginFactory GetPlugin(Guid pluginGuid) => Plugins.FirstOrDefault(p => p.PluginGuid == pluginGuid);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset { Ok }

        public enum DialogIcon { Info }

        public enum Result { Ok }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
    }

    public class ShownMessage
    {
        public ShownMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Title = title;
            Message = message;
            Buttons = buttons;
            Icon = icon;
        }

        public string Title { get; }
        public string Message { get; }
        public MessageDialog.ButtonPreset Buttons { get; }
        public MessageDialog.DialogIcon Icon { get; }
    }

    /// <summary>Shows no window: records each message and answers as its default button would.</summary>
    public class DialogService : IDialogService
    {
        public ConcurrentQueue<ShownMessage> Shown { get; } = new ConcurrentQueue<ShownMessage>();

        public MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            Shown.Enqueue(new ShownMessage(title, message, buttons, icon));
            // OK is the default button of every preset used here.
            return MessageDialog.Result.Ok;
        }
    }
}
