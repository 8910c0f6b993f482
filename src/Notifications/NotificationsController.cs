/*
 * Serves long-polling notification requests for a named thread. A call parses the client id and
 * the tick it last saw. It then registers or confirms the client's subscription with the
 * INotificationManager taken from the service provider. After that it keeps asking the manager for
 * notifications newer than that tick until some arrive or the requested delay runs out. Each reply
 * carries a tick for the next call, so a client chains requests by sending back the tick it was
 * given.
 */
namespace FendaVia.Influx.WebApi.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.Serialization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.DependencyInjection;
    using FendaVia.Em2s;
    using FendaVia.Em2s.Runtime;
    using FendaVia.Influx.Execution;
    using IServiceProvider = System.IServiceProvider;

    [Route("api/notifications")]
    [NewtonsoftJsonConvention]
    [ApiExplorerSettings(GroupName = "UrbanDrainage")]
    public class NotificationsController : ControllerBase
    {
        private readonly IServiceProvider serviceProvider;

        public NotificationsController(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        [HttpGet]
        [Route("{threadName}")]
        public PollingNotificationResponse GetNotifications(string threadName, string clientIdentifier, string tickCount, int delay)
        {
            WebServiceValidationHelper.IsNotNullOrWhiteSpace(threadName, nameof(threadName));
            var clientIdentifierVal = WebServiceValidationHelper.ParseGuidId(clientIdentifier, nameof(clientIdentifier));

            var tickCountValue = 0L;
            if (!long.TryParse(tickCount, out tickCountValue))
            {
                throw new InvalidOperationException("Invalid tick count.");
            }

            // A tick of -1 returns the server's current tick without waiting, which gives a client
            // a starting point; no notifications are included.
            if (tickCountValue == -1)
            {
                return new PollingNotificationResponse(InfluxEnvironment.TickCount);
            }

            // When the runtime is not in the Running state, the call pauses one second and hands
            // the same tick back, so a polling client repeats at most about once a second.
            if(!IsRunning())
            {
                System.Threading.Thread.Sleep(1000);

                // Terminate server before wait loop if engine terminated. Otherwise, WebApi returns misleading message 'Local Client termination' unknown server error.
                return new PollingNotificationResponse(tickCountValue);            
            }


            var notiManager = this.serviceProvider.GetService<INotificationManager>();

            // Register client if not present in NotificationManager.
            // Connection might be failed after browser refresh, in this case, subscription should be reset.
            notiManager.RegisterClientOrConfirmSubscription(new NotificationSubcription(clientIdentifierVal, "no client name", new Collection<Guid>()));

            // Long-poll window: the manager is queried every 200 ms until waitUntil. For a delay
            // of 5000 that is up to about 25 queries, and a delay of zero or less skips the loop
            // and returns at once.
            DateTime waitUntil = DateTime.Now.AddMilliseconds(delay);

            while (DateTime.Now < waitUntil)
            {
                var notis = notiManager.GetNotifications(threadName, tickCountValue, clientIdentifierVal);
                if (notis.Notifications.Count > 0)
                {
                    return new PollingNotificationResponse(notis.TickCount, notis.Notifications);
                }

                System.Threading.Thread.Sleep(200);
            }

            // On timeout with nothing new, the caller's tick is echoed back and Notifications is
            // left null.
            return new PollingNotificationResponse(tickCountValue);
        }


        private bool IsRunning()
        {
            return this.serviceProvider.GetRequiredService<IEm2sRuntime>().Status == RuntimeStatus.Running;
        }
    }

    /// <summary>
    /// Poll reply. The tick is sent both as a number and as its decimal string, together with the
    /// server time from DateTimeHelper.UtcNowInSeconds.
    /// </summary>
    [DataContract(Namespace = "http://schemas.fendavia.com/influx/web/1.0.0")]
    public class PollingNotificationResponse
    {
        public PollingNotificationResponse(long tickCount)
        {
            this.TickCount = tickCount;
            this.TickCountString = tickCount.ToString();
            this.ServerTime = DateTimeHelper.UtcNowInSeconds;
        }

        public PollingNotificationResponse(long tickCount, IEnumerable<Notification> notifications)
            : this(tickCount)
        {
            this.Notifications = new List<Notification>(notifications).ToArray();
        }

        [DataMember]
        public Notification[] Notifications { get; set; }
        
        [DataMember(Name = "tickCount")]
        public long TickCount { get; set; }

        [DataMember(Name = "tickCountString")]
        public string TickCountString { get; set; }

        [DataMember(Name = "serverTime")]
        public DateTime ServerTime { get; set; }
    }
}
