// Stand-in for the host application's dialog factory: progress dialogs that show no window. Each keeps
// what the work tells it, and the user's Cancel is played by calling Cancel.
using System.Collections.ObjectModel;
using System.Threading;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;

namespace Rendario.Applications.Perseus
{
    public class DialogFactoryService : IDialogFactoryService
    {
        /// <summary>Every progress dialog made, in order.</summary>
        public ObservableCollection<ProgressDialog> ProgressDialogs { get; } = new ObservableCollection<ProgressDialog>();

        public IProgressDialog CreateProgressDialog(string title, string message)
        {
            var dialog = new ProgressDialog(title, message);
            ProgressDialogs.Add(dialog);
            return dialog;
        }
    }

    public class ProgressDialog : IProgressDialog
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        public ProgressDialog(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; }
        public string Message { get; }
        public bool IsCancelVisible { get; set; }
        public bool IsShown { get; private set; }
        public IProgressDialogContent Content { get; } = new ProgressDialogContent();
        public CancellationToken CancellationToken => cancellation.Token;

        public void ShowDialog() => IsShown = true;

        /// <summary>The user presses Cancel.</summary>
        public void Cancel() => cancellation.Cancel();

        /// <summary>Closes the dialog.</summary>
        public void Dispose() => IsShown = false;
    }

    public class ProgressDialogContent : IProgressDialogContent
    {
        public string Description { get; set; }
        public double Progress { get; set; }
        public string Caption { get; set; }
    }
}
