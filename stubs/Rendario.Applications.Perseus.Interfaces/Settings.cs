// Stand-in for the host application's user settings: the settings contracts the services read and
// the plain settings object that the configuration service hands out for each of them.
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services.AutoUpdateService;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IProjectSettings
    {
        /// <summary>The file name of a project's data file inside its folder.</summary>
        string ProjectDataFilename { get; }
    }

    public class UserSettings : IProjectSettings, IAutoUpdateSettings, IBusinessAnalyticsSettings
    {
        public string ProjectDataFilename { get; set; } = Rendario.Applications.Perseus.Project.PerseusProject.ProjectFileName;
        public bool IsAutoUpdateEnabledByUser { get; set; }
        public bool IsBusinessAnalyticsDisabled { get; set; }
    }
}
