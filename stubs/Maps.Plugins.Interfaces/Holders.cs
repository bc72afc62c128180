// Stand-in for the plug-in SDK's holder contracts (Maps.Plugins.Interfaces): the holder a sample sits
// in, the holder plug-ins (definition provider, acquisition) and a sample area on a holder; and the
// holder services (Maps.Plugins.Interfaces.Services).
using System;
using System.Collections.Generic;
using System.IO;
using BaseTypes = Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces
{
    public interface IHolderInfo
    {
        string Name { get; }
        Guid HolderGuid { get; }
        IList<ISampleAreaDefinition> SampleAreaDefinitons { get; }
    }

    /// <summary>What a holder provider knows of a holder (its geometry, calibration); opaque to the services.</summary>
    public interface IHolderDefinition
    {
    }

    /// <summary>A plug-in that reads and writes the definitions of holders.</summary>
    public interface IHolderProvider
    {
        Guid PluginGuid { get; }
        /// <summary>The definition stored in the folder, or null.</summary>
        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string storagePath);
        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream);
        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, string storagePath);
        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition holderDefinition, Stream stream);
        IEnumerable<string> GetHolderDefinitionFiles();
    }

    /// <summary>A plug-in that acquires holder data.</summary>
    public interface IHolderAcquisition
    {
    }

    /// <summary>An area of a holder: a rectangle from its top left Location, or a circle.</summary>
    public interface ISampleAreaDefinition
    {
        BaseTypes.Position Location { get; }
        BaseTypes.Length Width { get; }
        BaseTypes.Length Height { get; }
        bool IsCircular { get; }
        BaseTypes.Position Center { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IHolderService
    {
        IHolderInfo CurrentHolder { get; }
        event EventHandler CurrentHolderChanged;
        bool CurrentHolderInitialized { get; }
        event EventHandler CurrentHolderInitializedChanged;
        IHolderAcquisition CurrentHolderAcquisition { get; }
        IHolderProvider CurrentHolderProvider { get; }
        System.Windows.Media.Matrix HolderToStageTransformation { get; }
        FovRectangle CalculateSampleAreaStageRegion(ISampleAreaDefinition sampleAreaDefinition, BaseTypes.Angle currentStageRotation);
    }

    public interface IHolderDefinitonManager
    {
        IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo);
        IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo, Guid pluginGuid);
        void SavePluginHolderDefinitions(IHolderInfo holderInfo, string projectPath);
        void SavePluginHolderDefinition(string projectPath, IHolderInfo holderInfo, IHolderProvider pluginHolderProvider, IHolderDefinition pluginHolderDefinition);
        IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, Guid pluginGuid);
        IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo);
        void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition);
        void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, Guid pluginGuid);
        void DeletePluginLocalCalibration(IHolderInfo holderInfo);
        void SaveLocalOffset(IHolderInfo holderInfo, System.Windows.Media.Matrix offsetMatrix);
        System.Windows.Media.Matrix? LoadLocalOffset(IHolderInfo holderInfo);
        void DeleteLocalOffset(IHolderInfo holderInfo);
        void DeleteProjectHolderContent(string projectPath);
        IList<string> GetHolderDefinitionFiles();
    }

    /// <summary>Predicts the focus height from a plane through three reference positions.</summary>
    public interface IFocalReferencePlaneService
    {
        Rendario.Applications.Common.TilingMath.Plane CurrentPlane { get; }
        BaseTypes.Angle? CurrentPlaneR { get; }
        bool IsReferencePlaneSet { get; }
        event EventHandler IsReferencePlaneSetChanged;
        BaseTypes.Length GetFocus(BaseTypes.Position atPosition);
        BaseTypes.Length GetFocus(BaseTypes.Position atPosition, BaseTypes.Position referencePosition, BaseTypes.Length referenceFocus);
        void SetReferencePlane(Tuple<BaseTypes.Position, BaseTypes.Length> tuple1, Tuple<BaseTypes.Position, BaseTypes.Length> tuple2, Tuple<BaseTypes.Position, BaseTypes.Length> tuple3);
        void ClearReferencePlane();
    }
}
