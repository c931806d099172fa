/*
 * Gathers a snapshot of the host as records for the statistics storage: OS details from
 * Environment and WMI, processors, physical memory, installed .NET Framework versions from the
 * registry, two time stamps and, optionally, free and total space for each ready drive. GetData is
 * a lazy iterator, so each WMI, registry or drive query runs only when the consumer reaches its
 * record. The WMI, registry and drive helpers catch every exception. A failed query then yields a
 * record with its Id but no Value, except the frameworks record, which keeps the lines gathered so
 * far. The static Send and SendOnlyComputerInfo hand a new instance to
 * Statistic.Instance.SendEvent; the second leaves out the drive records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Alnotor.Infrastructure.Statistics.Storage;
using System.Management;
using Microsoft.Win32;

namespace Alnotor.Infrastructure.Statistics.Event
{
	public class ComputerInfoEvent : IAggregateEvent
	{
		/// <summary>
		/// Defaults to true, so the parameterless constructor used by Send includes drive records;
		/// only SendOnlyComputerInfo passes false.
		/// </summary>
		private bool _withDriveInfo = true;
		public ComputerInfoEvent() { }
		public ComputerInfoEvent(bool withDriveInfo)
		{
			_withDriveInfo = withDriveInfo;
		}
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
				return "ComputerInfoEvent";
			}
		}

		/// <summary>
		/// Records come out in a fixed order: environment, CPU, WMI OS, memory, frameworks, start
		/// date, create date, then one "Drive" record per ready drive, keyed by the drive's entry
		/// name.
		/// </summary>
		public IEnumerable<IData> GetData()
		{
			yield return GetOSEnvironment();
			yield return GetProcessorInfo();
			yield return GetComputerInfo();
			yield return GetTotalMemory();
			yield return GetFrameworkInstalledVersions();
			yield return GetLastStartDate();
			yield return GetCreateDate();
			if (_withDriveInfo)
			{
				foreach (var item in GetDriveInfo())
				{
					DictionaryData ddData = new DictionaryData("Drive", true);
					ddData.Id = new IDField("Name", item.Key);
					ddData.Add("Value", item.Value);
					yield return ddData;
				}
			}
		}

		/// <summary>
		/// Builds one entry per ready drive, e.g. 53,687,091,200 bytes free of 107,374,182,400
		/// gives the value "51200.00/102400.00". Drives that are not ready are skipped, and an
		/// exception ends the scan and returns the entries gathered so far.
		/// </summary>
		private Dictionary<string, object> GetDriveInfo()
		{
			Dictionary<string, object> driveInfo = new Dictionary<string, object>();
			try
			{
				foreach (var item in DriveInfo.GetDrives())
				{
					if (item.IsReady)
					{
						driveInfo.Add(item.Name + "(MB Avaliable/Total)", PerformanceInfoEvent.ConvertBytesToMegabytes(item.AvailableFreeSpace).ToString("0.00") + "/" + PerformanceInfoEvent.ConvertBytesToMegabytes(item.TotalSize).ToString("0.00"));
					}
				}
			}
			catch
			{ }
			return driveInfo;
		}

		private IData GetLastStartDate()
		{
			// Both date records carry the moment of enumeration in round-trip "o" format. This one
			// differs from GetCreateDate only in its Id name and in passing true rather than false
			// to DictionaryData.
			DictionaryData data = new DictionaryData("ComputerInfo", true) { Id = new IDField("Name", "LastStartDate") };
			data.Add("Value", DateTime.Now.ToString("o"));
			return data;
		}
		private IData GetCreateDate()
		{
			DictionaryData data = new DictionaryData("ComputerInfo", false) { Id = new IDField("Name", "CreateDate") };
			data.Add("Value", DateTime.Now.ToString("o"));
			return data;
		}

		private IData GetTotalMemory()
		{
			DictionaryData result = new DictionaryData("ComputerInfo", true);
			result.Id = new IDField("Name", "TotalMemory");
			try
			{
				using (var searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
				{
					foreach (var managementBaseObject in searcher.Get())
					{
						var mo = (ManagementObject)managementBaseObject;
						// TotalPhysicalMemory is divided by 1024*1024 and rounded to whole
						// megabytes, e.g. 8,589,934,592 bytes gives "8192 MB".
						string bytesAmount = System.Convert.ToString(Math.Round(System.Convert.ToDouble(mo.Properties["TotalPhysicalMemory"].Value) / (1024 * 1024), 0)) + " MB";
						result.Add("Value", bytesAmount);
					}
				}
			}
			catch
			{ }
			return result;
		}

		private IData GetComputerInfo()
		{
			DictionaryData result = new DictionaryData("ComputerInfo", true);
			result.Id = new IDField("Name", "OS(WMI)");
			try
			{
				using (var searcher = new System.Management.ManagementObjectSearcher("select * from Win32_OperatingSystem"))
				{
					// A line is added only for each property that is present, and each line ends
					// in "\n"; any exception leaves the record without Value.
					string info = "";
					foreach (ManagementObject os in searcher.Get())
					{
						if (os["Caption"] != null)
						{
							info += "Operating System Name: " + os["Caption"].ToString() + "\n";
						}

						if (os["OSArchitecture"] != null)
						{
							info += "Operating System Architecture: " + os["OSArchitecture"].ToString() + "\n";
						}

						if (os["CSDVersion"] != null)
						{
							info += "Operating System Service Pack: " + os["CSDVersion"].ToString() + "\n";
						}
					}
					result.Add("Value", info);
				}
			}
			catch
			{ }
			return result;
		}

		private IData GetProcessorInfo()
		{
			DictionaryData result = new DictionaryData("ComputerInfo", true);
			result.Id = new IDField("Name", "CPU");
			try
			{
				using (var searcher = new System.Management.ManagementObjectSearcher("select * from Win32_Processor"))
				{
					string info = "";
					// Processors are numbered from 1 in query order, giving e.g. "CPU1:
					// <name>\nCPU2: <name>\n"; any exception drops the whole Value.
					int cpuCounter = 1;
					foreach (ManagementObject os in searcher.Get())
					{
						info += "CPU" + (cpuCounter++) + ": ";
						info += os["Name"].ToString();
						info += "\n";
					}
					result.Add("Value", info);
				}
			}
			catch
			{ }
			return result;
		}

		/// <summary>
		/// True when pointers are eight bytes, which reflects the bitness of the running process
		/// rather than of the operating system.
		/// </summary>
		public static bool Is64Bit()
		{
			if (IntPtr.Size == 8)
                return true;
            return false;
		}

		private IData GetOSEnvironment()
		{
			DictionaryData result = new DictionaryData("ComputerInfo", true);
			result.Id = new IDField("Name", "OS(Environment)");
			StringBuilder info = new StringBuilder(string.Empty);
			try
			{
				// Builds four lines separated by "\n": OS version, runtime version, processor
				// count and process bitness. The StringBuilder itself is what gets stored as
				// Value.
				info.AppendFormat("Operation System:  {0}", Environment.OSVersion);
				info.Append("\n");
				info.AppendFormat("Framework:  {0}", Environment.Version);
				info.Append("\n");
				info.AppendFormat("ProcessorCount {0}", Environment.ProcessorCount);
				info.Append("\n");
				info.AppendFormat("Is64BitProcess {0}", Is64Bit());

				result.Add("Value", info);
			}
			catch
			{ }
			return result;
		}

		private IData GetFrameworkInstalledVersions()
		{
			DictionaryData result = new DictionaryData("ComputerInfo", true);
			result.Id = new IDField("Name", "Frameworks");
			StringBuilder info = new StringBuilder(string.Empty);
			try
			{
				using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
				using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
				{
					// Only subkeys whose names start with "v" are read. A key with a Version but
					// no Install is listed as "name  version", and one with Install "1" and a
					// non-empty SP gets "  SP" and the number appended. Keys without a Version of
					// their own are also walked subkey by subkey.
					foreach (string versionKeyName in ndpKey.GetSubKeyNames())
					{
						if (versionKeyName.StartsWith("v"))
						{
							using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
							{

								string version = (string)versionKey.GetValue("Version", "");
								string sp = versionKey.GetValue("SP", "").ToString();
								string install = versionKey.GetValue("Install", "").ToString();
								if (install == "" && version != "")
								{
									info.AppendLine(versionKeyName + "  " + version);
								}
								else
									if (sp != "" && install == "1")
									{
										info.AppendLine(versionKeyName + "  " + version + "  SP" + sp);
									}

								if (version == "")
								{
									string parentSp = sp;
									foreach (string subKeyName in versionKey.GetSubKeyNames())
									{
										using (RegistryKey subKey = versionKey.OpenSubKey(subKeyName))
										{
											version = (string)subKey.GetValue("Version", "");
											// A subkey without its own Version takes the SP read from its parent.
											sp = version != "" ? subKey.GetValue("SP", "").ToString() : parentSp;
											install = subKey.GetValue("Install", "").ToString();
											// A subkey with no Install is listed without its
											// subkey name. With Install "1" the subkey name is
											// included, plus the SP when one is known. Any other
											// Install value is skipped.
											if (install == "")
											{ info.AppendLine(versionKeyName + "  " + version); }
											else
											{
												if (sp != "" && install == "1")
												{
													info.AppendLine(versionKeyName + "  " + subKeyName + "  " + version + "  SP" + sp);
												}
												else if (install == "1")
												{
													info.AppendLine(versionKeyName + "  " + subKeyName + "  " + version);
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			catch
			{ }
			// Value is added after the catch, so a registry failure still yields the lines
			// collected up to that point.
			result.Add("Value", info);
			return result;
		}

		public static void Send()
		{
			Statistic.Instance.SendEvent(new ComputerInfoEvent());
		}

		public static void SendOnlyComputerInfo()
		{
			Statistic.Instance.SendEvent(new ComputerInfoEvent(false));
		}

		/// <summary>
		/// Ignores the argument and returns this instance unchanged.
		/// </summary>
		public IAggregateEvent Aggregate(IAggregateEvent data)
		{
			return this;
		}
	}
}
