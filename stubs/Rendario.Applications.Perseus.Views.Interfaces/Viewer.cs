// Stand-in for the host's viewer (Rendario.Applications.Perseus.Views): a renderer, so only the state
// the services change is kept.
namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        void SuspendDrawing();
        void ResumeDrawing();
    }
}

namespace Rendario.Applications.Perseus.Views
{
    using Rendario.Applications.Perseus.Views.Interfaces;

    public class Viewer : IViewer
    {
        /// <summary>True from a SuspendDrawing until the next ResumeDrawing.</summary>
        public bool IsDrawingSuspended { get; private set; }

        public void SuspendDrawing() => IsDrawingSuspended = true;

        public void ResumeDrawing() => IsDrawingSuspended = false;
    }
}
