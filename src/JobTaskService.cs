using System;
using System.Collections.Generic;
using System.Linq;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  /// <summary>
  /// JobTaskService publishes notice of services it has handed off to the background. Each existing service
  /// is capable of handing back a list of jobs currently being executed.
  /// </summary>
  public class JobTaskService : IJobTaskService, IJobTaskServiceHandler {
    /// <summary>
    /// Resolved on each access instead of being cached, so it always reflects the service currently
    /// registered.
    /// </summary>
    private IProjectService projectService { get { return MapsServices.GetService<IProjectService>(); } }
    private object lockObject = new object();

    /// <summary>
    /// Task lists keyed by layer GUID; Guid.Empty collects tasks asked for without a layer.
    /// </summary>
    private Dictionary<Guid, SynchronizedCollection<IJobTask>> jobTasks;

    public JobTaskService() {
      jobTasks = new Dictionary<Guid, SynchronizedCollection<IJobTask>>();
      // Subscribes in the constructor, so the project service must already be registered when this
      // service is created.
      projectService.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;
    }

    /// <summary>
    /// Drops the task lists of layers that belonged to the previous project, then notifies with
    /// Guid.Empty as a project-wide change.
    /// </summary>
    private void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e) {
      if (e.PreviousProject != null) {
        lock (lockObject) {
          // Keys are collected first because a dictionary cannot be modified while it is enumerated.
          List<Guid> removal = new List<Guid>();
          foreach (var guid in jobTasks.Keys) {
            var layer = e.PreviousProject.FindLayer(guid);
            if (layer != null) {
              removal.Add(guid);
            }
          }

          foreach (var key in removal) {
            jobTasks.Remove(key);
          }
        }
      }

      // Raised even when there was no previous project, so listeners always refresh after a
      // project switch.
      OnJobTaskCollectionChanged(Guid.Empty);
    }

    private void OnJobTaskCollectionChanged(Guid layerGuid) {
      JobTaskCollectionChanged?.Invoke(this, new JobTasksChangedEventArgs(layerGuid));
    }

    /// <summary>
    /// Creates the layer's list on first use; the state handler captures the layer GUID so each
    /// state change re-reads that layer's current tasks.
    /// </summary>
    private void AddBackGroundLayerTask(Guid guid, IJobTask task) {
      lock (lockObject) {
        SynchronizedCollection<IJobTask> tasks;
        jobTasks.TryGetValue(guid, out tasks);
        if (tasks == null) {
          tasks = new SynchronizedCollection<IJobTask>();
          jobTasks.Add(guid, tasks);
        }
        // The handler is never detached, so it stays for the task's lifetime even after the task
        // is removed.
        task.StateChanged += (sender, args) => {
          IList<IJobTask> layerTasks = GetBackgroundLayerTasks(guid);
          bool tasksRunning = BackgroundTasksRunning(layerTasks);
          OnJobTaskStateChanged(guid, tasksRunning);
        };

        tasks.Add(task);
      }
      // Raised outside the lock so that handlers calling back into this service cannot deadlock.
      OnJobTaskCollectionChanged(guid);
    }

    private IList<IJobTask> GetBackgroundLayerTasks(Guid guid) {
      lock (lockObject) {
        SynchronizedCollection<IJobTask> tasks = null;
        jobTasks.TryGetValue(guid, out tasks);
        // Returns a snapshot copy, or an empty list for unknown layers, so callers never get null
        // or a live collection.
        return tasks != null ? tasks.ToList() : new List<IJobTask>();
      }
    }

    /// <summary>
    /// Adds a job task for the specified layer.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <param name="task">The task.</param>
    public void AddBackgroundLayerTask(ILayer layer, IJobTask task) {
      AddBackGroundLayerTask(layer.Guid, task);
    }

    /// <summary>
    /// Gets a list of all of the background tasks for a layer.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <returns>
    /// The background tasks for the layer.
    /// </returns>
    public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer) {
      // A null layer maps to Guid.Empty instead of throwing.
      return GetBackgroundLayerTasks(layer != null ? layer.Guid : Guid.Empty);
    }

    /// <summary>
    /// Event that fires when the collection of background tasks changes.
    /// </summary>
    public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

    /// <summary>
    /// Event that fires when a task starts or stops running.
    /// </summary>
    public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;

    #region Private methods.

    private void OnJobTaskStateChanged(Guid layerGuid, bool tasksRunning) {
      EventHandler<JobTasksStateChangedEventArgs> handler = JobTaskStateChanged;
      if (handler != null) {
        JobTasksStateChangedEventArgs args = new JobTasksStateChangedEventArgs(layerGuid, tasksRunning);
        handler(this, args);
      }
    }

    /// <summary>
    /// Any state other than Idle counts as running; an empty list means nothing is running.
    /// </summary>
    private bool BackgroundTasksRunning(IList<IJobTask> tasks) {
      foreach (IJobTask task in tasks) {
        if (task.State != JobState.Idle)
          return true;
      }

      return false;
    }
    #endregion

    #region Implementation of IJobTaskService

    /// <summary>
    /// Create a complete background task.
    /// </summary>
    /// <returns>The new instance of the background task.</returns>
    public IJobTask CreateTask() {
      return new JobTask();
    }

    /// <summary>
    /// Adds a given background task for a given layer.
    /// </summary>
    /// <param name="layer">The layer to which the task pertains.</param>
    /// <param name="task">The task.</param>
    public void AddBackgroundLayerTask(Interfaces.ILayer layer, IJobTask task) {
      AddBackGroundLayerTask(layer.Guid, task);
    }

    /// <summary>
    /// Gets a list of all of the background tasks for a layer.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <returns>The background tasks for the layer.</returns>
    public IList<IJobTask> GetBackgroundLayerTasks(Interfaces.ILayer layer) {
      return GetBackgroundLayerTasks(layer != null ? layer.Guid : Guid.Empty);
    }

    /// <summary>
    /// The task is removed from every layer's list, and a collection-changed event is raised for
    /// each layer key, whether or not it held the task.
    /// </summary>
    public void RemoveBackgroundTask(IJobTask task) {
      lock (lockObject) {
        foreach (KeyValuePair<Guid, SynchronizedCollection<IJobTask>> pair in jobTasks) {
          pair.Value.Remove(task);
          OnJobTaskCollectionChanged(pair.Key);
        }
      }
    }
    #endregion
  }
}
