// Stand-in for the host's plug-in info contracts (Rendario.Applications.Perseus.Plugin.Interfaces): the
// tile layer record and the service that maps tile layers to projects. Records are equal when their
// Guids are, so a lookup by a new record finds the stored one.
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.DataStructures
{
    public class TileLayerInfo
    {
        public TileLayerInfo(Guid guid, string displayName)
        {
            Guid = guid;
            DisplayName = displayName;
        }

        public Guid Guid { get; }
        public string DisplayName { get; set; }

        public override bool Equals(object obj) => obj is TileLayerInfo other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public interface IInfoService
    {
        ProjectInfo GetProjectInfo(TileLayerInfo layerInfo);
        List<TileLayerInfo> GetTileLayersInfo(ProjectInfo projectInfo);
    }
}
