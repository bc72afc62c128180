// Stand-in for the plug-in SDK's project adapter (Maps.Plugins.Data.Projects.Adapters): forwards to the
// host project it wraps. Made only by Maps.Plugins.Data.Adapters.
using System;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Projects.Adapters
{
    public class ProjectAdapter : IProject
    {
        internal ProjectAdapter(PerseusProject project)
        {
            Project = project;
        }

        internal PerseusProject Project { get; }

        public Guid Guid => Project.Guid;
        public string DisplayName => Project.DisplayName;
        public string FileSystemLocation => Project.FileSystemLocation;
    }
}
