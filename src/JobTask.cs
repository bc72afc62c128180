using System;

using Maps.Common.PerseusBase;
using Maps.Common.Types;

namespace Maps.Plugins.Services {
  /// <summary>
  /// Describes a task triggered by a user.
  /// </summary>
  public class JobTask : IJobTask {
    /// <summary>
    /// Backing fields let each setter raise its change event only when the value actually differs.
    /// </summary>
    private string currentActivityDescription;
    private string displayName;
    private double? progress;
    private JobState state;
    private TimeSpan? timeRemaining;


    /// <summary>
    /// Create an instance of the Task class.
    /// </summary>
    public JobTask() {
      // A fresh GUID per task, so two tasks with identical display data stay distinct.
      Guid = Guid.NewGuid();
    }

    /// <summary>
    /// Gets the GUID associated with the task.
    /// </summary>
    public Guid Guid { get; private set; }

    /// <summary>
    /// Gets the description of the current activity.
    /// </summary>
    public string CurrentActivityDescription {
      get { return currentActivityDescription; }
      set {
        // Assigning the same string again raises no event; null and empty count as different
        // values.
        if (currentActivityDescription != value) {
          currentActivityDescription = value;
          CurrentActivityDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Gets the display name of the task.
    /// </summary>
    public string DisplayName {
      get { return displayName; }
      set {
        if (displayName != value) {
          displayName = value;
          DisplayNameChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Gets the progress.
    /// </summary>
    public double? Progress {
      get { return progress; }
      set {
        // Progress is compared with a delta so that tiny floating-point changes do not flood
        // listeners with ProgressChanged events.
        if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(progress, value)) {
          progress = value;
          ProgressChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Gets a value indicating the state of the task.
    /// </summary>
    public JobState State {
      get { return state; }
      set {
        // JobTaskService listens to StateChanged to recompute whether the layer still has running
        // tasks, so only real transitions should raise it.
        if (state != value) {
          state = value;
          StateChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Gets the estimated amount of time necessary to complete the task.
    /// </summary>
    public TimeSpan? TimeRemaining {
      get { return timeRemaining; }
      set {
        // Nullable comparison: null to null is no change, null to a value is a change.
        if (timeRemaining != value) {
          timeRemaining = value;
          TimeRemainingChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    /// <summary>
    /// Event triggered when CurrentActivityDescription is changed.
    /// </summary>
    public event EventHandler CurrentActivityDescriptionChanged;

    /// <summary>
    /// Event that is runned when DisplayName is changed.
    /// </summary>
    public event EventHandler DisplayNameChanged;

    /// <summary>
    /// Event triggered when the progress is changed.
    /// </summary>
    public event EventHandler ProgressChanged;

    /// <summary>
    /// Event triggered when the state is changed.
    /// </summary>
    public event EventHandler StateChanged;

    /// <summary>
    /// Event triggered when the time remaining is changed.
    /// </summary>
    public event EventHandler TimeRemainingChanged;
  }
}
