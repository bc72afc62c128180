/*
 * Keeps an in-memory list of pipelines and a list of entries that belong to them, and raises
 * PipelinesChanged or EntriesChanged after each change to the matching list. Callers open a
 * pipeline, post info, warning or error entries to it and close it; opening and closing stamp the
 * open and close times. Pipelines are matched by Guid, and an entry for a pipeline no longer in
 * the list puts that pipeline back before the entry is stored. No locking is done around the
 * lists.
 */
namespace Maps.Plugins.Services.NotificationsService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Maps.Plugins.Interfaces.Services.NotificationsService;

    /// <summary>
    /// Main service class for capturing notifications.
    /// </summary>
    public class NotificationsService : INotificationsService
    {
        /// <inheritdoc />
        public event EventHandler PipelinesChanged;

        /// <inheritdoc />
        public event EventHandler EntriesChanged;

        /// <inheritdoc />
        public IList<INotificationPipeline> Pipelines { get; }

        /// <inheritdoc />
        public IList<INotificationEntry> Entries { get; }

        /// <inheritdoc />
        public bool ShowNotificationEntries { get; set; }

        /// <inheritdoc />
        public bool CaptureDebugMessages { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationsService"/> class.
        /// </summary>
        public NotificationsService()
        {
            this.Pipelines = new List<INotificationPipeline>();
            this.Entries = new List<INotificationEntry>();
            // The flag is only stored; no method in this class reads it.
            this.ShowNotificationEntries = false;
        }

        /// <inheritdoc />
        public INotificationPipeline OpenPipeline(string pipelineName)
        {
            var newPipeline = new NotificationPipeline(pipelineName)
                                  {
                                      OpenedAt = DateTime.Now
                                  };
            this.Pipelines.Add(newPipeline);
            this.PipelinesChanged?.Invoke(this, EventArgs.Empty);

            return newPipeline;
        }

        private void RestoreDeletedPipeline(INotificationPipeline pipeline)
        {
            this.Pipelines.Add(pipeline);
            this.PipelinesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public void ClosePipeline(INotificationPipeline pipeline)
        {
            // The lookup is by Guid, so another instance with the same Guid is the one updated. If
            // none is found nothing is stamped, yet PipelinesChanged is still raised.
            var storedPipeline = this.Pipelines.FirstOrDefault(x => x.Guid == pipeline.Guid);
            if (storedPipeline != null)
            {
                storedPipeline.ClosedAt = DateTime.Now;
            }

            this.PipelinesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <inheritdoc />
        public void NotifyInfo(INotificationPipeline pipeline, string message, bool isDebugMessage = false)
        {
            // A null pipeline drops the message without notice, so AddEntry and
            // NotificationEntry.Name never receive a null pipeline from here.
            if (pipeline == null)
            {
                return;
            }

            var notificationEntry = new NotificationEntry(pipeline, NotificationEntryType.Information, message, DateTime.Now);
            this.AddEntry(notificationEntry, isDebugMessage);
        }

        /// <inheritdoc />
        public void NotifyWarning(INotificationPipeline pipeline, string message, bool isDebugMessage = false)
        {
            if (pipeline == null)
            {
                return;
            }

            var notificationEntry = new NotificationEntry(pipeline, NotificationEntryType.Warning, message, DateTime.Now);
            this.AddEntry(notificationEntry, isDebugMessage);
        }

        /// <inheritdoc />
        public void NotifyError(INotificationPipeline pipeline, string message, bool isDebugMessage = false)
        {
            if (pipeline == null)
            {
                return;
            }

            var notificationEntry = new NotificationEntry(pipeline, NotificationEntryType.Error, message, DateTime.Now);
            this.AddEntry(notificationEntry, isDebugMessage);
        }

        /// <inheritdoc />
        public void Clear()
        {
            // Both lists are emptied before either event fires, so handlers of either event see
            // the service fully cleared.
            this.Entries.Clear();
            this.Pipelines.Clear();
            this.EntriesChanged?.Invoke(this, EventArgs.Empty);
            this.PipelinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void AddEntry(INotificationEntry entry, bool isDebugEntry)
        {
            // Debug entries are discarded unless CaptureDebugMessages is set at the moment of the
            // call; entries already stored are not filtered later.
            if (isDebugEntry && !this.CaptureDebugMessages)
            {
                return;
            }

            // Restore deleted pipeline:
            if (this.Pipelines.All(x => x.Guid != entry.Pipeline.Guid))
            {
                // This happens after Clear or any other removal from Pipelines. Restoring first
                // means PipelinesChanged fires before EntriesChanged, so entry handlers find the
                // pipeline in the list.
                this.RestoreDeletedPipeline(entry.Pipeline);
            }

            this.Entries.Add(entry);
            this.EntriesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
