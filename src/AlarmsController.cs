/*
 * Exposes alarm reads and acknowledgement over HTTP by turning each request into an
 * AlarmSampleQuery for the alarm manager. The two read endpoints differ only in their status
 * filter and time window, and each maps every returned sample to an AlarmItem. Acknowledgement
 * first resolves the signed-in user, then matches the posted items against the currently active
 * alarms and acknowledges each match under that user name.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using FendaVia.Em2s.Alarms;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.Authorization;
using Lordetro.Em2s.Application.AuthorizationModel;
using Lordetro.Em2s.Application.Web.Authorization;
using Lordetro.Em2s.Application.Web.Clients.Models;
using Lordetro.Em2s.Application.Web.UserSessions;
using Lordetro.Em2s.Identity.HttpClients;
using System.Linq;
using System.Threading;

namespace FendaVia.Influx.WebApi
{
	[Route("api/alarms")]
	[NewtonsoftJsonConvention]
	[ApiExplorerSettings(GroupName = "UrbanDrainage")]
	[Grant("Alarms")]
	public class AlarmsController : ControllerBase
	{
		private readonly IAlarmManager alarmManager;
		private readonly IUserClient userClient;
		private readonly ILogger<AlarmsController> logger;

		public AlarmsController(IAlarmManager alarmManager, IUserClient userClient, ILogger<AlarmsController> logger)
		{
			this.alarmManager = alarmManager;
			this.userClient = userClient;
			this.logger = logger;
		}

		/// <summary>
		/// Only the status filter is set, so no time window narrows the active set.
		/// </summary>
		[HttpGet]
		[Route("active")]
		public AlarmItem[] GetActive()
		{
			var query = new AlarmSampleQuery()
			{
				Status = AlarmStatusFilter.ActiveOnly,
			};

			return alarmManager.Get(query)
				.Select(a =>
				{
					return new AlarmItem(a);
				})
				.ToArray();
		}

		/// <summary>
		/// Get alarm history
		/// </summary>
		[HttpGet]
		[Route("history")]
		public AlarmItem[] GetAlarms(string startTime, string endTime)
		{
			// Both bounds go through the validation helper, which reports a bad value under the
			// given parameter name; the status filter is All, so the result is not limited to
			// active alarms.
			var start = WebServiceValidationHelper.ParseDateTime(startTime, nameof(startTime));
			var end = WebServiceValidationHelper.ParseDateTime(endTime, nameof(endTime));

			var query = new AlarmSampleQuery()
			{
				Status = AlarmStatusFilter.All,
				StartTime = start,
				EndTime = end,
			};

			return alarmManager.Get(query)
				.Select(a =>
				{
					return new AlarmItem(a);
				})
				.ToArray();
		}

		/// <summary>
		/// Acknowledge the alarms.
		/// </summary>
		[HttpPost]
		[Route("acknowledge")]
		[Grant("AlarmsManager")]
		public void Acknowledge([FromBody] AlarmItem[] alarms)
		{
			// The current user is resolved by blocking on the async client; without a user nothing
			// is acknowledged, and the request still ends normally after the warning.
			var user = userClient.GetCurrentUserAsync(CancellationToken.None).GetAwaiter().GetResult();
			if (user is null)
			{
				logger.LogWarning("No user found, alarms can't be acknowleged");
				return;
			}

			var query = new AlarmSampleQuery()
			{
				Status = AlarmStatusFilter.ActiveOnly,
			};
			var activeAlarms = alarmManager.Get(query);
			foreach (var alarm in alarms)
			{
				// Items are matched by Id against the active alarms fetched above; an Id with no
				// active match is skipped without error.
				var sample = activeAlarms.SingleOrDefault(e => e.Id == alarm.Id);
				if (sample != null)
				{
					alarmManager.Acknowledge(sample, user.UserName);
				}
			}
		}
	}
}
