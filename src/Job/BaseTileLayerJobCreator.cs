/*
 * Base for creators of acquisition jobs for tile layers. A layer is served when its PluginGuid
 * matches the creator's, and a job is wanted only while not all of its tiles are acquired.
 * Subclasses build the job itself, using the shared job director and layers manager service.
 */
using System;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Job
{
    public abstract class BaseTileLayerJobCreator : ITileLayerJobCreator
    {
        #region Members

        protected readonly IAcquisitionJobDirector jobDirector;

        protected readonly ILayersManagerService layersManagerService;

        /// <summary>
        /// The subclass must set this before CanServe is used, because CanServe compares it with
        /// the layer's PluginGuid.
        /// </summary>
        public Guid PluginGuid { get; protected set; }

        #endregion

        #region Constructor

        protected BaseTileLayerJobCreator(IAcquisitionJobDirector jobDirector, ILayersManagerService layersManagerService)
        {
            this.jobDirector = jobDirector;
            this.layersManagerService = layersManagerService;
        }

        #endregion

        public virtual bool CanServe(ITileLayer tileLayer)
        {
            return tileLayer.PluginGuid == PluginGuid;
        }

        public virtual bool ShouldCreateJobForTileLayer(ITileLayer tileLayer)
        {
            return tileLayer.AllTilesAreAcquired == false;
        }

        public abstract IAcquisitionJob CreateJobForTileLayer(ITileLayer tileLayer);
    }
}
