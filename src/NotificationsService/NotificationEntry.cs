/*
 * Holds one notification message with its severity, text and time, and the pipeline it belongs to;
 * its display name is taken from that pipeline.
 */
namespace Maps.Plugins.Services.NotificationsService
{
    using System;

    using Maps.Plugins.Interfaces.Services.NotificationsService;

    /// <inheritdoc />
    public class NotificationEntry : INotificationEntry
    {
        /// <inheritdoc />
        public INotificationPipeline Pipeline { get; set; }

        /// <inheritdoc />
        public NotificationEntryType EntryType { get; set; }

        /// <inheritdoc />
        public string Details { get; set; }

        /// <inheritdoc />
        public DateTime Date { get; set; }

        /// <inheritdoc />
        public string Name => this.Pipeline.Name;

        /// <inheritdoc />
        public NotificationEntry(INotificationPipeline pipeline, NotificationEntryType type, string details, DateTime date)
        {
            // Name reads the pipeline's Name on every access, so renaming the pipeline renames its
            // entries, and a null pipeline makes Name throw.
            this.Pipeline = pipeline;
            this.EntryType = type;
            this.Details = details;
            this.Date = date;
        }
    }
}
