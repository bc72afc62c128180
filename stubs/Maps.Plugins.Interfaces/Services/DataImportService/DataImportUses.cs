// Stand-in for the plug-in SDK contracts that the data importers fetch (Maps.Plugins.Interfaces.Services
// and Maps.Plugins.Interfaces): the holder service and the holder records, with only the members the
// importers call.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderService
    {
        IHolderInfo CurrentHolder { get; }
        Matrix HolderToStageTransformation { get; }
    }
}

namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
        Guid HolderGuid { get; }
        IList<ISampleAreaDefinition> SampleAreaDefinitons { get; }
    }

    public interface ISampleAreaDefinition
    {
        BaseTypes.Position Center { get; }
    }
}
