// Stand-in for the platform's notification manager: notifications published per thread name, each stamped with
// a growing tick, kept in memory and polled by clients.
using System.Collections.ObjectModel;
using FendaVia.Influx;

namespace FendaVia.Em2s.Runtime
{
    public class Notification
    {
        public string ThreadName { get; set; }

        public long TickCount { get; set; }

        public DateTime Time { get; set; }

        public string Type { get; set; }

        public object Content { get; set; }
    }

    public class NotificationResult
    {
        internal NotificationResult(long tickCount, ICollection<Notification> notifications)
        {
            TickCount = tickCount;
            Notifications = notifications;
        }

        public long TickCount { get; }

        public ICollection<Notification> Notifications { get; }
    }

    public class NotificationSubcription
    {
        public NotificationSubcription(Guid clientId, string clientName, Collection<Guid> ids)
        {
            ClientId = clientId;
            ClientName = clientName;
            Ids = ids ?? new Collection<Guid>();
        }

        internal Guid ClientId { get; }

        internal string ClientName { get; }

        internal Collection<Guid> Ids { get; }
    }

    public interface INotificationManager
    {
        void RegisterClientOrConfirmSubscription(NotificationSubcription subscription);

        NotificationResult GetNotifications(string threadName, long tickCount, Guid clientId);
    }

    // Register as a singleton. Publish is the producer side (nothing in the module publishes).
    public class NotificationManager : INotificationManager
    {
        private readonly Dictionary<string, List<Notification>> notificationsByThread = new Dictionary<string, List<Notification>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, NotificationSubcription> subscriptions = new Dictionary<Guid, NotificationSubcription>();
        private readonly object sync = new object();
        private long lastTick;

        public void RegisterClientOrConfirmSubscription(NotificationSubcription subscription)
        {
            ValidationHelper.IsNotNull(subscription, nameof(subscription));

            lock (sync)
            {
                subscriptions[subscription.ClientId] = subscription;
            }
        }

        // The thread's notifications stamped after tickCount, with the newest tick (tickCount when there is none).
        public NotificationResult GetNotifications(string threadName, long tickCount, Guid clientId)
        {
            lock (sync)
            {
                var notifications = notificationsByThread.TryGetValue(threadName ?? string.Empty, out var list)
                    ? list.Where(n => n.TickCount > tickCount).ToList()
                    : new List<Notification>();
                var newestTick = notifications.Count > 0 ? notifications.Max(n => n.TickCount) : tickCount;
                return new NotificationResult(newestTick, notifications);
            }
        }

        // Stamps the notification with a tick past both the last one and the environment tick count, so clients
        // that took InfluxEnvironment.TickCount at the handshake receive it.
        public Notification Publish(string threadName, Notification notification)
        {
            ValidationHelper.IsNotNullOrWhiteSpace(threadName, nameof(threadName));
            ValidationHelper.IsNotNull(notification, nameof(notification));

            lock (sync)
            {
                lastTick = Math.Max(lastTick + 1, InfluxEnvironment.TickCount + 1);
                notification.ThreadName = threadName;
                notification.TickCount = lastTick;
                notification.Time = DateTime.UtcNow;

                if (!notificationsByThread.TryGetValue(threadName, out var list))
                {
                    list = new List<Notification>();
                    notificationsByThread.Add(threadName, list);
                }

                list.Add(notification);
                return notification;
            }
        }
    }
}
