// Stand-in for the plug-in SDK's notification log contracts.
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces.Services.NotificationsService
{
    public enum NotificationEntryType { Information, Warning, Error }

    public interface INotificationPipeline
    {
        Guid Guid { get; set; }
        string Name { get; set; }
        DateTime? OpenedAt { get; set; }
        DateTime? ClosedAt { get; set; }
        TimeSpan? Duration { get; }
    }

    public interface INotificationEntry
    {
        INotificationPipeline Pipeline { get; set; }
        NotificationEntryType EntryType { get; set; }
        string Details { get; set; }
        DateTime Date { get; set; }
        string Name { get; }
    }

    public interface INotificationsService
    {
        event EventHandler PipelinesChanged;
        event EventHandler EntriesChanged;
        IList<INotificationPipeline> Pipelines { get; }
        IList<INotificationEntry> Entries { get; }
        bool ShowNotificationEntries { get; set; }
        bool CaptureDebugMessages { get; set; }
        INotificationPipeline OpenPipeline(string pipelineName);
        void ClosePipeline(INotificationPipeline pipeline);
        void NotifyInfo(INotificationPipeline pipeline, string message, bool isDebugMessage = false);
        void NotifyWarning(INotificationPipeline pipeline, string message, bool isDebugMessage = false);
        void NotifyError(INotificationPipeline pipeline, string message, bool isDebugMessage = false);
        void Clear();
    }
}
