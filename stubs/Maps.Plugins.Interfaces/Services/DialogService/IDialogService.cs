// Stand-in for the plug-in SDK's dialog service contract (Maps.Plugins.Interfaces.Services.DialogService).
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        void ShowUnexpectedError(string message, Exception exception);
        MessageDialog.Result ShowMessage(string title, string message, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
        /// <summary>Shows a dialog that asks the user to wait; disposing the result closes it.</summary>
        IDisposable ShowWaitingDialog(string message, string title);
    }
}
