// Stand-in for the plug-in SDK's message dialog presets (Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs).
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset { Ok }

        public enum DialogIcon { Info, Error, Failed, Warning }

        public enum Result { Ok }
    }
}
