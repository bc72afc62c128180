// Stand-in for the host's navigation settings (Rendario.Applications.Perseus.Base.Interfaces): the
// alignment (transform history) saved from a navigation image and applied to the next ones. Kept by
// the configuration service and saved with the other settings as XML.
using System.Collections.Generic;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface INavigationSettings
    {
        /// <summary>The saved alignment, or null when none is saved.</summary>
        IList<TransformData> NavigationImageAlignment { get; set; }
    }

    public class NavigationSettings : INavigationSettings
    {
        /// <summary>The alignment as saved to XML.</summary>
        public List<TransformData> SavedNavigationImageAlignment { get; set; }

        [XmlIgnore]
        public IList<TransformData> NavigationImageAlignment
        {
            get => SavedNavigationImageAlignment;
            set => SavedNavigationImageAlignment = value == null ? null : new List<TransformData>(value);
        }
    }
}
