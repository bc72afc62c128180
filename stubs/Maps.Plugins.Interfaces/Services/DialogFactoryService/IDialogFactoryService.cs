// Stand-in for the plug-in SDK's dialog factory contract (Maps.Plugins.Interfaces.Services.DialogFactoryService):
// the progress dialog.
using System;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
        IProgressDialog CreateProgressDialog(string title, string message);
    }

    /// <summary>A dialog that shows the progress of work done while it is open; closed when disposed.</summary>
    public interface IProgressDialog : IDisposable
    {
        bool IsCancelVisible { get; set; }
        IProgressDialogContent Content { get; }
        /// <summary>Cancelled when the user presses Cancel.</summary>
        CancellationToken CancellationToken { get; }
        void ShowDialog();
    }

    public interface IProgressDialogContent
    {
        string Description { get; set; }
        /// <summary>Percent done, 0 to 100.</summary>
        double Progress { get; set; }
        string Caption { get; set; }
    }
}
