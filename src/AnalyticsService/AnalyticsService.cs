/*
 * Keeps a registry of analytics providers keyed by provider type, and of consumers keyed by plugin
 * GUID, and selects one provider as Current. SetAnalyticsProvider moves the ProviderChanged and
 * StatusChanged subscriptions from the old provider to the new one and disables or enables them.
 * Those events, and each change of the current project, ask every registered consumer to create
 * its template datasets against Current. Template creation runs only while a project is open and
 * IsAvailable holds. Layer queries and tile updates go to the consumer whose PluginGuid matches
 * the layer's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;

namespace Maps.Plugins.Services.AnalyticsService
{
    public class AnalyticsService : IAnalyticsService
    {
        /// <summary>
        /// This is resolved from MapsServices on every access, so the project manager service must
        /// already be registered when the constructor subscribes to it.
        /// </summary>
        private IProjectManagerService projectManagerService => MapsServices.GetService<IProjectManagerService>();

        private readonly List<IAnalyticsConsumer> analyticsConsumers =
            new List<IAnalyticsConsumer>();

        private readonly Dictionary<AnalyticsProviderType, IAnalyticsProvider> analyticsProviders =
            new Dictionary<AnalyticsProviderType, IAnalyticsProvider>();

        /// <summary>
        /// This is a per-consumer flag, added as false at registration.
        /// CreateFactoryTemplatesForConsumer calls CreateTemplateDatasets only while a consumer's
        /// flag is false.
        /// </summary>
        private readonly Dictionary<IAnalyticsConsumer, bool> analyticsConsumerTemplatesHaveBeenCreated =
            new Dictionary<IAnalyticsConsumer, bool>();

        public AnalyticsService()
        {
            projectManagerService.CurrentProjectChanged += (o, e) =>
            {
                //whenever a new project is opened, create the templates for all consumers
                CreateFactoryTemplatesForAllConsumers();
            };

            // The Noop type maps to a null provider, so SetAnalyticsProvider(Noop) leaves Current
            // null and IsAvailable false. Current is also null until any provider is set.
            RegisterAnalyticsProvider(AnalyticsProviderType.Noop,
                                      null); //register the noop provider
        }

        /// <summary>
        /// All four checks must pass. The null check comes first, so the later calls never run on a
        /// null Current.
        /// </summary>
        public bool IsAvailable => Current != null
                                && Current.IsAcquisitionLicensed
                                && Current.IsAvailable
                                && Current.GetHealthStatus() == AnalyticsHealthStatus.Normal;

        public IAnalyticsProvider Current { get; private set; }

        public AnalyticsProviderType CurrentProviderType { get; private set; }

        public List<AnalyticsProviderType> RegisteredAnalyticsProviderTypes =>
            analyticsProviders.Keys.ToList();

        public event EventHandler AnalyticsProviderChanged;

        public void SetAnalyticsProvider(AnalyticsProviderType providerTypeKey)
        {
            // An unknown type throws before any state changes, so a failed call leaves the old
            // provider active and subscribed.
            if (!analyticsProviders.ContainsKey(providerTypeKey))
            {
                throw new ApplicationException(
                                               $"The Analytics provider for '{providerTypeKey}' has not been registered.");
            }

            // The outgoing provider is unhooked and then disabled with its own type before Current
            // is replaced, so its later events no longer trigger template creation.
            if (Current != null)
            {
                Current.ProviderChanged -= Current_Changed;
                Current.StatusChanged -= Current_Changed;
                Current.DisableProvider(CurrentProviderType);
            }

            Current = analyticsProviders[providerTypeKey];
            CurrentProviderType = providerTypeKey;
            // Current is null when Noop was selected; then no provider is enabled or subscribed.
            if (Current != null)
            {
                Current.EnableProvider(CurrentProviderType);
                Current.ProviderChanged += Current_Changed;
                Current.StatusChanged += Current_Changed;
            }

            // This event is raised on every successful call, even when the same type is selected
            // again.
            AnalyticsProviderChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RegisterAnalyticsProvider(AnalyticsProviderType providerTypeKey,
                                              IAnalyticsProvider analyticsProvider)
        {
            // Each type can be registered once. Because the constructor already registers Noop,
            // registering Noop again throws.
            if (analyticsProviders.ContainsKey(providerTypeKey))
            {
                throw new ApplicationException(
                                               $"The Analytics provider for '{providerTypeKey}' has already been registered.");
            }

            analyticsProviders.Add(providerTypeKey, analyticsProvider);
        }

        public bool AnalyticsAvailableForLayer(ILayerPluginInfo layer)
        {
            // This returns false rather than throwing when no consumer is registered for the
            // layer's plugin.
            var consumer = analyticsConsumers.FirstOrDefault(c => c.PluginGuid == layer.PluginGuid);
            return consumer != null && consumer.AnalyticsAvailableForLayer(layer);
        }

        public void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult)
        {
            // The tile layer must also implement ILayerPluginInfo; otherwise this cast throws
            // InvalidCastException before the consumer check.
            var consumer =
                analyticsConsumers.FirstOrDefault(c => c.PluginGuid == ((ILayerPluginInfo)tileLayer).PluginGuid);
            if (consumer == null)
            {
                throw new ApplicationException("The Analytics consumer has not been registered for this plugin.");
            }

            Log.Info("Updating the tile layer with the setup results.");
            consumer.UpdateTileLayer(tileLayer, setupResult);
        }

        public void RegisterAnalyticsConsumer(IAnalyticsConsumer analyticsConsumer)
        {
            // Only one consumer is allowed per PluginGuid, which is what every lookup here relies
            // on when it takes the first match.
            if (analyticsConsumers.Exists(c => c.PluginGuid == analyticsConsumer.PluginGuid))
            {
                throw new ApplicationException("The Analytics consumer is already registered for this plugin.");
            }

            analyticsConsumers.Add(analyticsConsumer);
            // This keeps the flag dictionary in step with the consumer list, so the indexer in
            // CreateFactoryTemplatesForConsumer finds an entry for every registered consumer.
            analyticsConsumerTemplatesHaveBeenCreated.Add(analyticsConsumer, false);
        }

        public IAnalyticsConsumer GetAnalyticsConsumer(Guid pluginGuid)
        {
            var consumer = analyticsConsumers.FirstOrDefault(c => c.PluginGuid == pluginGuid);
            if (consumer == null)
            {
                throw new ApplicationException("The Analytics consumer has not been registered for this plugin.");
            }

            return consumer;
        }

        private void Current_Changed(object sender, EventArgs e)
        {
            CreateFactoryTemplatesForAllConsumers();
        }

        private void CreateFactoryTemplatesForAllConsumers()
        {
            // Nothing runs when no project is open, for example when the provider changes before
            // any project has been loaded.
            if (projectManagerService.CurrentProject == null) return;

            foreach (var consumer in analyticsConsumers)
            {
                CreateFactoryTemplatesForConsumer(consumer);
            }
        }

        private void CreateFactoryTemplatesForConsumer(IAnalyticsConsumer consumer)
        {
            // IsAvailable is checked for each consumer, so nothing is created while the provider
            // is null, unlicensed, unavailable or not in Normal health.
            if (!IsAvailable) return;
            if (!analyticsConsumerTemplatesHaveBeenCreated[consumer])
            {
                //Not keeping track of the output here. Instead expecting template MANAGER to save off the result.
                //It is expected that template manager restore as necessary.
                consumer.CreateTemplateDatasets(Current);
            }
        }
    }
}
