/*
 * Reports the process's uptime, measured from the static StartTime that this class only reads, on
 * every enumeration. Every seventh enumeration it also adds process memory, handle and CPU-time
 * figures plus available physical memory as average counters under the "Performance" name.
 * ConvertBytesToMegabytes is shared with ComputerInfoEvent.
 */
using System;
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics.Storage;
using System.Diagnostics;
namespace Alnotor.Infrastructure.Statistics.Event
{
	public class PerformanceInfoEvent : IAggregateEvent, IEvent
	{
		public bool Important
		{
			get
			{
				return false;
			}
		}
		public string Name
		{
			get
			{
				return "Performance";
			}
		}

		public IAggregateEvent Aggregate(IAggregateEvent data)
		{
			return this;
		}
		public static DateTime StartTime;
		/// <summary>
		/// Static, so the enumeration count is shared by all instances.
		/// </summary>
		private static int startCount = 0; 
		IEnumerable<IData> IEvent.GetData()
		{
            yield return GetWorkingTime();
            // The post-increment compares the old value: calls seeing 0 through 5 skip, and the
            // seventh sees 6 and emits counters. The reset to 0 runs only if the consumer
            // enumerates past the last counter.
            if (startCount++ > 5)
            {
				foreach (var item in Performance())
				{
					double currentValue = item.Value;
					yield return DictionaryAggregateData.CreateDoubleAVGCounter(Name,item.Key, currentValue,currentValue);
				}
                startCount = 0;
			}
		}

		private IData GetWorkingTime()
		{
			DictionaryData data = new DictionaryData("ComputerInfo",true) { Id = new IDField("Name", "WorkingTime") };
			data.Add("Value", (DateTime.Now - StartTime).ToString());
			return data;
		}

		private Dictionary<string, double> Performance()
		{
			Dictionary<string, double> result = new Dictionary<string, double>();
			try
			{
				Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
				// Memory figures are in megabytes and processor times in milliseconds. If a call
				// throws, the dictionary keeps only the entries added before it.
				result.Add("Process Working memory(MB)", ConvertBytesToMegabytes(currentProcess.WorkingSet64));
				result.Add("VirtualMemorySize(MB)", ConvertBytesToMegabytes(currentProcess.VirtualMemorySize64));
				result.Add("TotalProcessorTime", currentProcess.TotalProcessorTime.TotalMilliseconds);
				result.Add("UserProcessorTime", currentProcess.UserProcessorTime.TotalMilliseconds);
				result.Add("PrivateMemorySize64(MB)", ConvertBytesToMegabytes(currentProcess.PrivateMemorySize64));
				result.Add("HandleCount", Convert.ToDouble(currentProcess.HandleCount));
				Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
				result.Add("AvailablePhysicalMemory", ConvertBytesToMegabytes(Convert.ToInt64(ci.AvailablePhysicalMemory)));
			}
			catch (Exception)
			{

			}
			return result;
		}
		public static double ConvertBytesToMegabytes(long bytes)
		{
			// Divides in single precision and rounds to two decimals, e.g. 1,572,864 bytes gives
			// 1.5.
			return Math.Round(bytes / 1024f / 1024f, 2);
		}
		public static void Send()
		{
			Statistic.Instance.SendEvent(new PerformanceInfoEvent());
		}
	}
}
