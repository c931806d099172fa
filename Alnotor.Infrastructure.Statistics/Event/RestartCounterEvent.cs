/*
 * Counts, per calendar day, entries in a custom event log from one source with InstanceId 15001
 * that were written at or after that day's latest System-log entry with EventID 6005. It emits one
 * per-day counter record for each of at most the last seven day groups. A failure reading the
 * custom log yields no records. A failure reading the System log is logged, and then every
 * matching entry is counted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Alnotor.Infrastructure.Statistics.Storage;

namespace Alnotor.Infrastructure.Statistics.Event
{
	public class RestartCounterEvent : IAggregateEvent
	{
		private const string GROUP = "RestartCount";
		private const string TABLE = "CounterPerDay";
		public RestartCounterEvent() { }
		public bool Important
		{
			get { return false; }
		}
		public string Name
		{
			get { return GROUP; }
		}
		public IAggregateEvent Aggregate(IAggregateEvent data)
		{
			return this;
		}
		public IEnumerable<IData> GetData()
		{
			var counters = GetServiceWeeklyRestartCount();
			foreach (var item in counters.Keys)
			{
				// The row id joins GROUP and the day as dd_MM_yyyy; the day itself and its count
				// are passed alongside.
				yield return DictionaryAggregateData.CreatePerDayCounter(TABLE, string.Format("{0}_{1:dd_MM_yyyy}", GROUP, item), item, false, counters[item]);
			}
		}
		public static void Send()
		{
			Statistic.Instance.SendEvent(new RestartCounterEvent());
		}
		private static Dictionary<DateTime, int> GetServiceWeeklyRestartCount()
		{
			try
			{
				using (EventLog mobilesmartsLog = new EventLog("MobileSmartsServerLog"))
				{
					var serviceStartDates = mobilesmartsLog.Entries.Cast<EventLogEntry>()
											.Where(e => e.Source == "MobileSmartsServerManager" && e.InstanceId == 15001)
											.GroupBy(e => e.TimeGenerated.Date);

					// If the System log can't be read this stays empty, so every day falls back to
					// DateTime.MinValue and all its entries count.
					var lastBootEntriesByDate = new Dictionary<DateTime, DateTime>();
					try
					{
						using (EventLog systemLog = new EventLog("System"))
						{
							lastBootEntriesByDate = systemLog.Entries.Cast<EventLogEntry>()
								.Where(e => e.EventID == 6005)
								.GroupBy(e => e.TimeGenerated.Date)
								.ToDictionary(group => group.Key, group => group.Max(e => e.TimeGenerated));
						}
					}
					catch (Exception ex)
					{
						Log.Write("On reading reboot dates:", ex);
					}

					return serviceStartDates
						.Skip(serviceStartDates.Count() - 7) //Берем только последние 7 дней
						.ToDictionary(group => group.Key, group => group.Count(e =>
							{
								DateTime lastComputerRestart;
								return e.TimeGenerated >= (lastBootEntriesByDate.TryGetValue(e.TimeGenerated.Date, out lastComputerRestart) ? lastComputerRestart : DateTime.MinValue);
							}));
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
				return new Dictionary<DateTime, int>();
			}
		}
	}
}
