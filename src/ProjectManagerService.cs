/*
 * Keeps a plugin-facing list of recent projects and the current project in step with the host's
 * project history and project watcher. The list starts as the history with duplicate Guids dropped
 * and then follows the history's change events. It is exposed through a read-only wrapper, so
 * consumers see changes but cannot edit it. Project switches from the watcher replace the current
 * project with an adapter and raise the plugin events.
 */
namespace Maps.Plugins.Services
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Data.Projects.Adapters;


    public class ProjectManagerService : IProjectManagerService
    {
        private ObservableCollection<IProjectInfo> projects;

        private IProject currentProject;

        public ProjectManagerService(IProjectWatcher projectWatcher, IProjectHistory projectHistory)
        {
            // Must run before the history's CollectionChanged handler is attached, because that
            // handler edits the collection this call creates.
            SetProjects(projectHistory);

            SelectedProjects = new ObservableCollection<IProjectInfo>();

            projectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            projectWatcher.ProjectPostChanged += ProjectWatcher_ProjectPostChanged;
            projectHistory.Projects.CollectionChanged += projects_CollectionChanged;
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            // Wraps the new project and assigns it through the setter, which raises
            // CurrentProjectChanged only when the resulting reference differs.
            CurrentProject = Adapters.CreateAdapter(e.NewProject);
        }

        private void ProjectWatcher_ProjectPostChanged(object sender, ProjectChangeEventArgs e)
        {
            // Reports whatever CurrentProject holds when the post-change event arrives.
            CurrentProjectPostChanged?.Invoke(this, new ProjectEventArgs(CurrentProject));
        }

        /// <summary>
        /// New entries go to the front, so the latest project appears first; Guids already present
        /// are skipped to avoid duplicates. Old entries are removed first, so a moved or replaced
        /// project stays; a cleared history (Reset) empties the list.
        /// </summary>
        private void projects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                projects.Clear();
            }

            if (e.OldItems != null)
            {
                // Matches by Guid rather than by reference, since the list holds adapters, not the
                // history's own ProjectInfo objects; each item must cast to ProjectInfo.
                foreach (ProjectInfo projectInfo in e.OldItems)
                {
                    IProjectInfo foundInfo = projects.FirstOrDefault(p => p.Guid == projectInfo.Guid);
                    if (foundInfo != null)
                    {
                        projects.Remove(foundInfo);
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (ProjectInfo projectInfo in e.NewItems)
                {
                    if (projects.FirstOrDefault(p => p.Guid == projectInfo.Guid) == null)
                    {
                        // Each new item goes to index 0, so a batch [X, Y] ends up as Y, X ahead
                        // of the older entries.
                        projects.Insert(0, new ProjectInfoAdapter(projectInfo));
                    }
                }
            }
        }

        private void SetProjects(IProjectHistory projectHistory)
        {
            projects = new ObservableCollection<IProjectInfo>();
            foreach (ProjectInfo projectInfo in projectHistory.Projects)
            {
                if (projects.FirstOrDefault(p => p.Guid == projectInfo.Guid) == null)
                {
                    // Keeps history order at startup, unlike later additions, which go to the
                    // front; the first entry for a Guid wins.
                    projects.Add(new ProjectInfoAdapter(projectInfo));
                }
            }

            Projects = new ReadOnlyObservableCollection<IProjectInfo>(projects);
        }

        public event EventHandler<ProjectEventArgs> CurrentProjectChanged;
        public event EventHandler<ProjectEventArgs> CurrentProjectPostChanged;

        public ReadOnlyObservableCollection<IProjectInfo> Projects { get; private set; }

        public ObservableCollection<IProjectInfo> SelectedProjects { get; private set; }

        public IProject CurrentProject
        {
            get
            {
                return currentProject;
            }

            private set
            {
                if (currentProject != value)
                {
                    currentProject = value;

                    CurrentProjectChanged?.Invoke(this, new ProjectEventArgs(value));
                }
            }
        }
    }
}
