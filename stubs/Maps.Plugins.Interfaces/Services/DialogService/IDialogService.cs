// Stand-in for the plug-in SDK's dialog service contract (Maps.Plugins.Interfaces.Services.DialogService).
using System;

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        void ShowUnexpectedError(string message, Exception exception);
    }
}
