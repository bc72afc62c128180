using System;

namespace Maps.Plugins.Services {
  /// <summary>
  /// Event that indicates that the running state of the background tasks for a given layer has changed.
  /// </summary>
  public class JobTasksStateChangedEventArgs : EventArgs {
    /// <summary>
    /// Gets a value indicating whether a background task is running.
    /// </summary>
    public bool TasksRunning { get; private set; }

    /// <summary>
    /// GUID of the layer that contains the background tasks that have changed.
    /// </summary>
    public Guid LayerGuid { get; private set; }

    /// <summary>
    /// Create an instance of the JobTasksStateChangedEventArgs class.
    /// </summary>
    /// <param name="layerGuid">GUID of the layer that contains the background tasks.</param>
    /// <param name="running">A value indicating whether a background task is running.</param>
    public JobTasksStateChangedEventArgs(Guid layerGuid, bool running)
    {
      // The layer GUID identifies which layer's task set was re-evaluated; TasksRunning covers all
      // of that layer's tasks, not just the one that changed.
      LayerGuid = layerGuid;
      // True when at least one task of the layer is in a state other than Idle.
      TasksRunning = running;
    }
  }
}
