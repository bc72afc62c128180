/*
 * Groups related notifications under a name and a new random Guid, with optional open and close
 * times from which a duration is derived.
 */
namespace Maps.Plugins.Services.NotificationsService
{
    using System;

    using Maps.Plugins.Interfaces.Services.NotificationsService;

    /// <inheritdoc />
    public class NotificationPipeline : INotificationPipeline
    {
        /// <inheritdoc />
        public Guid Guid { get; set; }

        /// <inheritdoc />
        public string Name { get; set; }
        
        /// <inheritdoc />
        public DateTime? OpenedAt { get; set; }

        /// <inheritdoc />
        public DateTime? ClosedAt { get; set; }

        /// <inheritdoc />
        public TimeSpan? Duration
        {
            get
            {
                // Null until both times are set; for example, opened at 10:00:00 and closed at
                // 10:02:30 gives 2 minutes 30 seconds.
                if (!this.OpenedAt.HasValue || !this.ClosedAt.HasValue)
                {
                    return null;
                }

                return this.ClosedAt - this.OpenedAt;
            }
        }

        /// <inheritdoc />
        public NotificationPipeline(string name)
        {
            // NotificationsService matches pipelines by this Guid, not by reference or name.
            this.Guid = Guid.NewGuid();
            this.Name = name;
        }
    }
}
