// Stand-in for the Maps common library's job contracts (Maps.Common.PerseusBase) used by the per-layer
// background tasks.
using System;

namespace Maps.Common.PerseusBase
{
    public interface IJobTask
    {
        Guid Guid { get; }
        string CurrentActivityDescription { get; set; }
        string DisplayName { get; set; }
        double? Progress { get; set; }
        JobState State { get; set; }
        TimeSpan? TimeRemaining { get; set; }
        event EventHandler CurrentActivityDescriptionChanged;
        event EventHandler DisplayNameChanged;
        event EventHandler ProgressChanged;
        event EventHandler StateChanged;
        event EventHandler TimeRemainingChanged;
    }
}
