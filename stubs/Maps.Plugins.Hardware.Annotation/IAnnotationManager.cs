// Stand-in for the plug-in SDK's annotation plug-in role (Maps.Plugins.Hardware.Annotation).
namespace Maps.Plugins.Hardware.Annotation
{
    /// <summary>A plug-in that owns annotation layers.</summary>
    public interface IAnnotationManager
    {
    }
}
