using System;

namespace Maps.Plugins.Services {
  /// <summary>
  /// Event that indicates that the set of background tasks for a given layer has changed.
  /// </summary>
  public class JobTasksChangedEventArgs : EventArgs {
    /// <summary>
    /// GUID of the layer that contains the background tasks that have changed.
    /// </summary>
    public Guid LayerGuid { get; private set; }

    /// <summary>
    /// Create an instance of the JobTasksChangedEventArgs class.
    /// </summary>
    /// <param name="layerGuid"> GUID of the layer that contains the background tasks</param>
    public JobTasksChangedEventArgs(Guid layerGuid) {
      // Guid.Empty is passed when the change is not tied to one layer, for example after the
      // current project changes.
      LayerGuid = layerGuid;
    }
  }
}
