// Stand-in for the host framework's generic event arguments (Rendario.Applications.Perseus.Base.Types).
namespace Rendario.Applications.Perseus.Base.Types
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value) { Value = value; }

        public T Value { get; }

        public T Data => Value;
    }
}
