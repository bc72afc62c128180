/*
 * Bridges plugin-facing ITileLayer and ITileSetTemplate objects to the application's tile layer
 * service. Incoming plugin objects are unwrapped with Adapters.GetTileLayerForAdapter or
 * GetTemplateForAdapter before each call is forwarded. Templates coming back are wrapped with
 * Adapters.CreateAdapter. The service's TemplatesChanged, TemplateAdded and TemplateRemoved events
 * are re-raised with this service as sender, and the added or removed template is given in adapted
 * form.
 */
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class TileSetTemplatesService : ITileSetTemplatesService
    {
        public TileSetTemplatesService(Rendario.Applications.Perseus.Interfaces.ITileLayerService appTileLayerManager)
        {
            this.appTileLayerManager = appTileLayerManager;

            // The subscriptions are made in the constructor, so template events from the
            // application service are relayed for the whole life of this object.
            appTileLayerManager.TemplatesChanged += appTileLayerManager_TemplatesChanged;
            appTileLayerManager.TemplateAdded += appTileLayerManager_TemplateAdded;
            appTileLayerManager.TemplateRemoved += appTileLayerManager_TemplateRemoved;
        }

        private void appTileLayerManager_TemplatesChanged(object sender, System.EventArgs e)
        {
            TemplatesChanged?.Invoke(this, System.EventArgs.Empty);
        }

        private void appTileLayerManager_TemplateAdded(object sender, Rendario.EventArgs<Rendario.Applications.Perseus.Project.TileSetTemplate> e)
        {
            // The application's template arrives in e.Data and is wrapped by CreateAdapter before
            // subscribers see it. TemplateRemoved below does the same.
            TemplateAdded?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<ITileSetTemplate>(Adapters.CreateAdapter(e.Data)));
        }

        private void appTileLayerManager_TemplateRemoved(object sender, Rendario.EventArgs<Rendario.Applications.Perseus.Project.TileSetTemplate> e)
        {
            TemplateRemoved?.Invoke(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<ITileSetTemplate>(Adapters.CreateAdapter(e.Data)));
        }

        #region ITemplateManager

        private Rendario.Applications.Perseus.Interfaces.ITileLayerService appTileLayerManager;

        public ITileSetTemplate CreateTemplate(Guid pluginGuid)
        {
            // A new TileLayer is built with only PluginGuid set, and the application derives the
            // template from that bare layer.
            Rendario.Applications.Perseus.Project.TileSetTemplate template = appTileLayerManager.CreateTemplateFromTileLayer(new Rendario.Applications.Perseus.Project.TileLayer() { PluginGuid = pluginGuid });

            // A null template from the application is returned as null instead of being wrapped.
            // The two CreateTemplateFromTileLayer overloads below keep the same rule.
            return template != null ? Adapters.CreateAdapter(template) : null;
        }

        public ITileSetTemplate CreateTemplateFromTileLayer(ITileLayer tileLayer)
        {
            Rendario.Applications.Perseus.Project.TileSetTemplate template = appTileLayerManager.CreateTemplateFromTileLayer(Adapters.GetTileLayerForAdapter(tileLayer));

            return template != null ? Adapters.CreateAdapter(template) : null;
        }

        public ITileSetTemplate CreateTemplateFromTileLayer(string templateName, ITileLayer tileLayer)
        {
            // Same as the overload above, but the template name is passed through to the
            // application service.
            Rendario.Applications.Perseus.Project.TileSetTemplate template = appTileLayerManager.CreateTemplateFromTileLayer(templateName, Adapters.GetTileLayerForAdapter(tileLayer));

            return template != null ? Adapters.CreateAdapter(template) : null;
        }

        public void CopyTileLayerToTemplate(ITileLayer tileLayer, ITileSetTemplate template)
        {
            appTileLayerManager.CopyTileLayerToTemplate(Adapters.GetTileLayerForAdapter(tileLayer), Adapters.GetTemplateForAdapter(template));
        }

        public IEnumerable<ITileSetTemplate> GetTemplatesForLayer(ITileLayer tileLayer)
        {
            Rendario.Applications.Perseus.Project.TileLayer systemTileLayer = Adapters.GetTileLayerForAdapter(tileLayer);
            // The method is an iterator, so the application service is not queried until
            // enumeration starts, and each new enumeration queries it again.
            foreach (var template in appTileLayerManager.GetTemplatesForLayer(systemTileLayer))
            {
                yield return Adapters.CreateAdapter(template);
            }
        }

        public void AddTemplate(ITileSetTemplate template)
        {
            appTileLayerManager.AddTemplate(Adapters.GetTemplateForAdapter(template));
        }

        public void RemoveTemplate(ITileSetTemplate template)
        {
            appTileLayerManager.RemoveTemplate(Adapters.GetTemplateForAdapter(template));
        }

        public IEnumerable<ITileSetTemplate> Templates
        {
            get
            {
                // Deferred as well: every enumeration reads the application's current template
                // list and wraps each entry as it is yielded.
                foreach (var template in appTileLayerManager.Templates)
                {
                    yield return Adapters.CreateAdapter(template);
                }
            }
        }

        public ITileSetTemplate ActivateTemplate
        {
            get
            {
                // The application's active template is wrapped on every read.
                return Adapters.CreateAdapter(appTileLayerManager.ActiveTemplate);
            }
            set
            {
                // The setter unwraps the plugin template back to the application template before
                // assigning it as the active one.
                appTileLayerManager.ActiveTemplate = Adapters.GetTemplateForAdapter(value);
            }
        }

        public event EventHandler TemplatesChanged;
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITileSetTemplate>> TemplateAdded;
        public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<ITileSetTemplate>> TemplateRemoved;

        #endregion
    }
}
