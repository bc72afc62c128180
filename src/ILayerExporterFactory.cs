/*
 * Declares a factory whose Create method returns an ILayerExporter.
 */
namespace Maps.Plugins.Services
{
    public interface ILayerExporterFactory
    {
        ILayerExporter Create();
    }
}
