// Stand-in for the plug-in SDK's tile layer service contracts (Maps.Plugins.Interfaces.Services):
// job creators, creation and copy routing, validation, templates and sync groups.
using System;
using System.Collections.Generic;
using Maps.Common.PerseusBase;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    /// <summary>A tile layer's settings kept under a name, to make tile layers like it.</summary>
    public interface ITileSetTemplate
    {
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>A plug-in part that makes acquisition jobs for the tile layers it serves.</summary>
    public interface ITileLayerJobCreator
    {
        Guid PluginGuid { get; }
        bool CanServe(ITileLayer tileLayer);
        bool ShouldCreateJobForTileLayer(ITileLayer tileLayer);
        IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);
    }

    public class TileCopyParameters
    {
        public TileCopyParameters(Guid tileLayerCopyPluginGuid) { TileLayerCopyPluginGuid = tileLayerCopyPluginGuid; }

        /// <summary>The plug-in that makes the copy.</summary>
        public Guid TileLayerCopyPluginGuid { get; }
    }

    [Flags]
    public enum AcquisitionParameterCopyOptions
    {
        None = 0
    }

    public interface ITileLayerCreationService
    {
        ITileLayer CreateTileLayer(TileLayerCreationParameters parameters);
        ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer layerToCopy);
        void RegisterTileCreateHandler(Guid microscopePluginGuid, Func<TileLayerCreationParameters, ITileLayer> createTileLayerCall);
        void RegisterTileCopyHandler(Guid microscopePluginGuid, Func<TileCopyParameters, ITileLayer, ITileLayer> copyTileLayerCall);
    }

    public interface IValidationError
    {
        string Message { get; }
    }

    /// <summary>Keeps the validation errors of the tile layers, by layer Guid.</summary>
    public interface ITileLayerValidationManager
    {
        Dictionary<Guid, List<IValidationError>> ErrorsByTilesets { get; }
        event EventHandler TileLayersErrorsChanged;
    }

    public interface ITileLayerValidationService
    {
        event EventHandler ValidationChanged;
        List<IValidationError> GetErrors(Guid tilesetGuid);
    }

    public interface ITileSetTemplatesService
    {
        ITileSetTemplate CreateTemplate(Guid pluginGuid);
        ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer);
        ITileSetTemplate CreateTemplateFromTileLayer(string templateName, ITileLayer tileLayer);
        void CopyTileLayerToTemplate(ITileLayer tileLayer, ITileSetTemplate template);
        IEnumerable<ITileSetTemplate> GetTemplatesForLayer(ITileLayer tileLayer);
        void AddTemplate(ITileSetTemplate template);
        void RemoveTemplate(ITileSetTemplate template);
        IEnumerable<ITileSetTemplate> Templates { get; }
        ITileSetTemplate ActivateTemplate { get; set; }
        event EventHandler TemplatesChanged;
        event EventHandler<EventArgs<ITileSetTemplate>> TemplateAdded;
        event EventHandler<EventArgs<ITileSetTemplate>> TemplateRemoved;
    }

    /// <summary>A plug-in's part that keeps its tile layers in sync groups.</summary>
    public interface ITileLayerCollectionSynchronizer : IDisposable
    {
        Guid pluginGuid { get; }
        Guid CreateNewSyncCollection(List<ITileLayer> layersToSync);
        void AddLayerToSyncCollection(Guid syncCollectionId, ITileLayer layer);
    }

    public interface ITileLayerCollectionSyncService
    {
        Guid SyncLayers(List<ITileLayer> layersToSync);
        void AddLayerToSyncCollection(Guid syncCollection, ITileLayer tileLayer);
        void RegisterLayerCollectionSynchronizer(ITileLayerCollectionSynchronizer synchronizer);
    }
}
