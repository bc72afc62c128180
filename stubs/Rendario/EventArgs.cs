// Stand-in for the host framework's generic event arguments (Rendario.EventArgs<T>).
namespace Rendario
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T data) { Data = data; }

        public T Data { get; }
    }
}
