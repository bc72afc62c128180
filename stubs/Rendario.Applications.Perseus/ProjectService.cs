// Stand-in for the host application's project service and project history: opens a project folder
// (creating it when missing) as the current project, tells the watcher and the history, and saves the
// project file.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus
{
    public class ProjectHistory : IProjectHistory
    {
        public ObservableCollection<ProjectInfo> Projects { get; } = new ObservableCollection<ProjectInfo>();
    }

    public class ProjectService : IProjectService
    {
        private readonly ProjectWatcher watcher;
        private readonly ProjectHistory history;

        public ProjectService(ProjectWatcher watcher, ProjectHistory history)
        {
            this.watcher = watcher;
            this.history = history;
        }

        public PerseusProject CurrentProject { get; private set; }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        /// <summary>Makes the project in folder the current one; it moves to the front of the history.</summary>
        public PerseusProject OpenProject(string folder)
        {
            watcher.OnProjectChanging();
            var previous = CurrentProject;
            var project = PerseusProject.Open(folder);
            CurrentProject = project;
            watcher.OnProjectChanged(previous, project);
            CurrentProjectChanged?.Invoke(this, new CurrentProjectChangedEventArgs(previous, project));

            var known = history.Projects.FirstOrDefault(p => p.Guid == project.Guid);
            if (known != null)
                history.Projects.Remove(known);
            history.Projects.Insert(0, new ProjectInfo(project.Guid, project.DisplayName) { FileSystemLocation = project.FileSystemLocation });

            watcher.OnProjectPostChanged(previous, project);
            return project;
        }

        public void SaveProject(bool autoSave, bool showProgress)
        {
            var project = CurrentProject;
            if (project == null)
                return;
            CurrentProjectWillBeSaved?.Invoke(this, new CurrentProjectWillBeSavedEventArgs(project));
            project.Save();
            CurrentProjectHasBeenSaved?.Invoke(this, new CurrentProjectHasBeenSavedEventArgs(project));
        }

        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        public PerseusProject NewProject(string projectName, string description, string projectLocation, Guid guid, bool openProject, bool addToProjectHistory)
        {
            var folder = System.IO.Path.Combine(projectLocation, projectName);
            var project = PerseusProject.Create(folder, projectName, guid == Guid.Empty ? Guid.NewGuid() : guid);
            if (addToProjectHistory)
                history.Projects.Insert(0, new ProjectInfo(project.Guid, project.DisplayName) { Description = description, FileSystemLocation = project.FileSystemLocation });
            return openProject ? OpenProject(folder) : project;
        }

        public void SaveProject(PerseusProject project, bool saveToFile, bool updateLastSave)
        {
            if (saveToFile)
                project.Save();
            if (updateLastSave)
                project.LastSaved = DateTime.Now;
        }
    }
}
