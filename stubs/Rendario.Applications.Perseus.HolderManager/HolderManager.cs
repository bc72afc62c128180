// Stand-in for the host's holder manager (Rendario.Applications.Perseus.HolderManager): the holder
// definitions the host knows, by holder Guid, with only the members the importers use.
using System;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.HolderManager
{
    public class HolderDefinition
    {
        public Guid HolderGuid { get; set; }
        public string Name { get; set; }
    }

    public interface IHolderManager
    {
        Dictionary<Guid, HolderDefinition> AvailableHolders { get; }
    }

    public interface IHolderManagerService
    {
        IHolderManager GetHolderManager();
    }
}
