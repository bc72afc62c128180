// Stand-in for the plug-in SDK's simulation detection contract.
namespace Maps.Plugins.Interfaces.Services.IsSimulationService
{
    public interface IIsSimulationService
    {
        bool IsSimulation { get; }

        /// <summary>The host calls it once plug-in loading has finished.</summary>
        void MarkPluginsInitialized();
    }
}
