/*
 * Exposes a host ProjectInfo as IProjectInfo by forwarding each property read to the wrapped
 * object, so every value is read at access time.
 */
using Maps.Plugins.Interfaces.Services;
using System;
using System.Diagnostics;
using Rendario.Applications.Perseus.Interfaces;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Shows the name and Guid in the debugger's variable view.
    /// </summary>
    [DebuggerDisplay("{DisplayName}, Guid: {Guid}")]
    public class ProjectInfoAdapter : IProjectInfo
    {
        private ProjectInfo projectInfo;

        public ProjectInfoAdapter(ProjectInfo projectInfo)
        {
            // Not null-checked; a null argument only surfaces when a property is read.
            this.projectInfo = projectInfo;
        }

        public string Description
        {
            get
            {
                return projectInfo.Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return projectInfo.DisplayName;
            }
        }

        public Guid Guid
        {
            get
            {
                return projectInfo.Guid;
            }
        }

        public string FileSystemLocation
        {
            get
            {
                return projectInfo.FileSystemLocation;
            }
        }
    }
}
