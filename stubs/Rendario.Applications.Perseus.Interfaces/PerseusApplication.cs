// Stand-in for the host application (Rendario/Perseus): its interface with only the members that
// the services use, and a plain class that a host's part fills in.
namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        /// <summary>True when the host was started by UI automation.</summary>
        bool IsAutomationRun { get; }
    }

    public interface IDispatcherContainer
    {
        System.Windows.Threading.Dispatcher Dispatcher { get; set; }
    }
}

namespace Rendario.Applications.Perseus
{
    using Rendario.Applications.Perseus.Interfaces;

    public class PerseusApplication : IPerseusApplication
    {
        public bool IsAutomationRun { get; set; }
    }
}
