// Stand-in for the host application's holder contracts (Rendario.Applications.Perseus.Interfaces):
// the watcher's holder event and the holder service as the host uses it.
using System;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public class HolderChangedEventArgs : EventArgs
    {
        public HolderChangedEventArgs(HolderLayer oldHolder, HolderLayer newHolder)
        {
            OldHolder = oldHolder;
            NewHolder = newHolder;
        }

        public HolderLayer OldHolder { get; }
        public HolderLayer NewHolder { get; }
    }

    /// <summary>The holder service with the host's holder layer.</summary>
    public interface IHolderServiceInternal : IHolderService
    {
        HolderLayer CurrentHolderLayer { get; }
    }
}
