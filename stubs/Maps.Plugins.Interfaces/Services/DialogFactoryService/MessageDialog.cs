// Stand-in for the plug-in SDK's message dialog presets (Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs).
namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset { Ok, OkCancel, YesNo }

        public enum DialogIcon { Info, Error, Failed, Warning, Question }

        public enum Result { Ok, Cancel, Yes }
    }
}
