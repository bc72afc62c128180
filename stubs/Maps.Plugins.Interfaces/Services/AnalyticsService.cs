// Stand-in for the plug-in SDK's analytics contracts (Maps.Plugins.Interfaces.Services.AnalyticsService
// and its AnalyticsProvider namespaces): the service that keeps the providers and consumers that
// plug-ins register, the provider and consumer roles, and the layer data they keep.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public enum AnalyticsProviderType { Noop, Mineralogy }

    public interface IAnalyticsService
    {
        /// <summary>True when the current provider is licensed for acquisition, available and healthy.</summary>
        bool IsAvailable { get; }
        IAnalyticsProvider Current { get; }
        AnalyticsProviderType CurrentProviderType { get; }
        List<AnalyticsProviderType> RegisteredAnalyticsProviderTypes { get; }
        event EventHandler AnalyticsProviderChanged;
        void SetAnalyticsProvider(AnalyticsProviderType providerTypeKey);
        void RegisterAnalyticsProvider(AnalyticsProviderType providerTypeKey, IAnalyticsProvider analyticsProvider);
        bool AnalyticsAvailableForLayer(ILayerPluginInfo layer);
        void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult);
        void RegisterAnalyticsConsumer(IAnalyticsConsumer analyticsConsumer);
        IAnalyticsConsumer GetAnalyticsConsumer(Guid pluginGuid);
    }

    /// <summary>A plug-in whose layers use analytics.</summary>
    public interface IAnalyticsConsumer
    {
        Guid PluginGuid { get; }
        bool AnalyticsAvailableForLayer(ILayerPluginInfo layer);
        void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult);
        /// <summary>Makes the consumer's template datasets with the provider.</summary>
        IList<IAnalyticsDataset> CreateTemplateDatasets(IAnalyticsProvider provider);
    }

    /// <summary>What an analytics setup gave, for the consumer to put into its tile layer.</summary>
    public interface IAnalyticsSetupResult
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    public enum AnalyticsHealthStatus { Normal, Warning, Error }

    /// <summary>A plug-in that does the analytics.</summary>
    public interface IAnalyticsProvider
    {
        /// <summary>The licence flag the provider gives for acquisition with analytics.</summary>
        bool IsAcquisitionLicensed { get; }
        bool IsAvailable { get; }
        AnalyticsHealthStatus GetHealthStatus();
        event EventHandler ProviderChanged;
        event EventHandler StatusChanged;
        void EnableProvider(AnalyticsProviderType providerType);
        void DisableProvider(AnalyticsProviderType providerType);
        IAnalyticsDataset GetDataset(ILayer layer, IConfigurationProvider configurationProvider);
    }

    /// <summary>The chemical elements, by atomic number.</summary>
    public enum Element
    {
        H = 1, He, Li, Be, B, C, N, O, F, Ne, Na, Mg, Al, Si, P, S, Cl, Ar, K, Ca, Sc, Ti, V, Cr, Mn, Fe, Co, Ni, Cu, Zn,
        Ga, Ge, As, Se, Br, Kr, Rb, Sr, Y, Zr, Nb, Mo, Tc, Ru, Rh, Pd, Ag, Cd, In, Sn, Sb, Te, I, Xe, Cs, Ba, La, Ce, Pr, Nd,
        Pm, Sm, Eu, Gd, Tb, Dy, Ho, Er, Tm, Yb, Lu, Hf, Ta, W, Re, Os, Ir, Pt, Au, Hg, Tl, Pb, Bi, Po, At, Rn, Fr, Ra, Ac, Th,
        Pa, U, Np, Pu, Am, Cm, Bk, Cf, Es, Fm, Md, No, Lr, Rf, Db, Sg, Bh, Hs, Mt, Ds, Rg, Cn, Nh, Fl, Mc, Lv, Ts, Og
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    public interface IAnalyticsDataset
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData
{
    public interface IAnalyticsChannelGroup
    {
    }

    public interface IAnalyticsChannelProperties
    {
        Element Element { get; }
        Guid? ChannelGroupGuid { get; }
    }

    public interface IAnalyticsVisibleLayerProperties : INotifyPropertyChanged
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData
{
    public interface ILayerData
    {
    }

    public interface IChannel
    {
    }

    public interface IAnalyticsLayerData
    {
        string MineralogyProjectName { get; }
        bool IsAcquisitionEnabled { get; }
        string SurveyName { get; }
        string SampleName { get; }
        double SampleWeight { get; }
        string SizeFraction { get; }
        double? SizeFractionWeightPercent { get; }
        string Replicate { get; }
        VisibleLayerData.IAnalyticsVisibleLayerProperties AnalyticsVisibleLayerProperties { get; }
    }
}
