// Stand-in for the plug-in SDK's layer manager contract (Maps.Plugins.Interfaces.Services): the
// service, its event arguments and the tile layer creation parameters.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Maps.Plugins.Data.ModelView;
using Maps.Plugins.Hardware.Annotation;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer) { Layer = layer; }

        public ILayer Layer { get; }
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer) { TileLayer = tileLayer; }

        public ITileLayer TileLayer { get; }
    }

    public class TileLayerPlaneEventArgs : TileLayerEventArgs
    {
        public TileLayerPlaneEventArgs(ITileLayer tileLayer, int plane) : base(tileLayer) { Plane = plane; }

        public int Plane { get; }
    }

    public class TileLayerResizedEventArgs : TileLayerEventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows) : base(tileLayer)
        {
            Left = left;
            Up = up;
            OldColumns = oldColumns;
            OldRows = oldRows;
        }

        public bool Left { get; }
        public bool Up { get; }
        public uint OldColumns { get; }
        public uint OldRows { get; }
    }

    public class TileLayerChangeEventArgs : TileLayerEventArgs
    {
        public TileLayerChangeEventArgs(ITileLayer tileLayer, string propertyName) : base(tileLayer) { PropertyName = propertyName; }

        public string PropertyName { get; }
    }

    public class ChannelChangeEventArgs : EventArgs
    {
        public ChannelChangeEventArgs(IMultiChannelVisibleLayer layer, IChannelDefinition channel, string propertyName)
        {
            Layer = layer;
            Channel = channel;
            PropertyName = propertyName;
        }

        public IMultiChannelVisibleLayer Layer { get; }
        public IChannelDefinition Channel { get; }
        public string PropertyName { get; }
    }

    public class ChannelGroupChangeEventArgs : EventArgs
    {
        public ChannelGroupChangeEventArgs(IMultiChannelVisibleLayer layer, IChannelGroup channelGroup, string propertyName)
        {
            Layer = layer;
            ChannelGroup = channelGroup;
            PropertyName = propertyName;
        }

        public IMultiChannelVisibleLayer Layer { get; }
        public IChannelGroup ChannelGroup { get; }
        public string PropertyName { get; }
    }

    public class TileLayerCreationParameters
    {
        public TileLayerCreationParameters(BaseTypes.Position position, bool vendorTiles)
        {
            Position = position;
            VendorTiles = vendorTiles;
        }

        public BaseTypes.Position Position { get; }
        public bool VendorTiles { get; }
        public string Name { get; set; }
        public ILayerGroup TargetGroup { get; set; }
        public BaseTypes.Angle AreaRotation { get; set; }
        public uint Rows { get; set; }
        public uint Columns { get; set; }
        public BaseTypes.Length TileHfw { get; set; }
        public ITileLayerManager TileLayerManager { get; set; }
    }

    public interface ILayersManagerService
    {
        event EventHandler<LayerEventArgs> LayerBeingRemoved;
        event EventHandler<LayerEventArgs> LayerRemoved;
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler<LayerEventArgs> LayerMoved;
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;
        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        event EventHandler<TileLayerEventArgs> TileLayerAcquiredChanged;
        event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;
        event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;
        event EventHandler CurrentLayerChanged;
        event EventHandler<ChannelChangeEventArgs> ChannelPropertyChanged;
        event EventHandler<ChannelGroupChangeEventArgs> ChannelGroupPropertyChanged;

        void DeleteChannel(Guid layerGuid, Guid channelGuid);
        void DeleteChannels(Guid layerGuid, IEnumerable<Guid> channelGuids);
        void MoveLayer(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null);
        void MoveLayerBack(ILayer layer);
        void MoveLayerForward(ILayer layer);
        void DeleteLayer(ILayer layer);
        ILayerGroup CreateLayerGroup(string name, ILayerGroup targetLayerGroup = null, bool hiddenInTreeview = false, LayerGroupCallback previewCreationCallback = null);
        IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup targetLayerGroup, BaseTypes.Position position, BaseTypes.Angle layerRotation, BaseTypes.Length width, BaseTypes.Length height, IAnnotationManager annotationManager, bool hiddenInTreeview = false, bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true);
        IImageLayer CreateImagePyramidLayer(string layerName, ILayerGroup targetGroup, string sourceImagePath, BaseTypes.Position position, BaseTypes.Angle rotation, BaseTypes.Length hfw, IImageLayerManager imageLayerManager, bool addAsBackground = false);
        ITileLayer CopyTileLayer(string name, ILayerGroup targetLayerGroup, BaseTypes.Position position, ITileLayer tileLayerToCopy, Guid? newPluginGuid = null);
        ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters);
        string VerifyLayerDisplayName(ILayer layer, string displayName);
        string GetTilesLocation(ITileLayer layer);
        Task<BaseTypes.DataSize> EstimatePyramidDataSize(ITileLayer layer, CancellationToken cancellationToken, int? channelsToProcess = null);
        Task<BaseTypes.DataSize> EstimateLayerCoreDataSize(ITileLayer layer, CancellationToken cancellationToken);
        ITileLayerManager GetTileLayerManager(ITileLayer tileLayer);
        ILayer FindLayer(Guid layerGuid);
        ILayerGroup FindParent(Guid layerGuid);
        T FindNearestParentOfType<T>(Guid layerGuid);
        ILayerGroup FindNearestLayerGroup(ILayer startLayer);
        bool IsLayerInHiddenGroupLayer(ILayer layer);
        IEnumerable<ILayerGroup> GetRootLayerGroups();
        IEnumerable<ILayer> GetAllLayers();
        ITileLayer CreateSubTiles(ITileLayer currentTileLayer, ITile selectedTile, uint numberSubtiles, ILayerGroup targetGroup, ITileLayerManager tileLayerManager);
    }
}
