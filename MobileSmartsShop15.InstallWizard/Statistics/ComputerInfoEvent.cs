/*
 * Gathers a snapshot of the machine as seven "ComputerInfo" records, each keyed by a Name Id
 * field. The records hold OS and runtime details from Environment and WMI, CPU names, physical
 * memory, installed .NET Framework versions from the registry, and two timestamps. GetData yields
 * them lazily in a fixed order, so each WMI or registry query runs only when the consumer reaches
 * its record. Send hands the whole event to Statistic.Instance, while SendYandexMetricaEvent
 * enumerates the records and sends each one as its own Yandex Metrica event. Failures inside the
 * WMI and registry queries are swallowed, leaving that record without a value or with empty text,
 * so the remaining records are still produced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using System.Text;
using Microsoft.Win32;

namespace MobileSmartsShop15.InstallWizard.Statistics
{
    public class ComputerInfoEvent : IAggregateEvent
    {
        public bool Important { get { return false; } }
        public string Name { get { return "ComputerInfoEvent"; } }

        /// <summary>
        /// The order of the yields is the order of the records. Enumerating twice runs every query
        /// again and takes fresh timestamps.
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
        }

        /// <summary>
        /// Builds one Metrica entry per field of the record. Each entry's key is the record's Id
        /// value, and its value is the field value's text. For the CPU record, that gives key "CPU"
        /// with the CPU list as text. StringBuilder values become their contents through ToString.
        /// </summary>
        static YandexMetricaData ConvertFromIData(IData data)
        {
            var result = new YandexMetricaData(data.Table);
            foreach (var item in data.Fields)
            {
                result.Add(data.Id.Value.ToString(), item.Value.ToString());
            }
            return result;
        }

        /// <summary>
        /// Enumerates the records directly rather than sending this aggregate event, passing true
        /// to each YandexMetricaEvent.
        /// </summary>
        public static void SendYandexMetricaEvent() {
            var data = new ComputerInfoEvent();

            var computerInfo = data.GetData();

            foreach (var item in computerInfo)
            {
               
                    var yandexMetricaEvent = new YandexMetricaEvent(ConvertFromIData(item), true);
                    Statistic.Instance.SendEvent(yandexMetricaEvent);
            }
        }

        /// <summary>
        /// Takes the current local time in the round-trip "o" format, which keeps the offset and
        /// fractional seconds.
        /// </summary>
        IData GetLastStartDate()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "LastStartDate");
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        /// <summary>
        /// Same timestamp as GetLastStartDate. It differs only in the false argument passed to
        /// DictionaryData.
        /// </summary>
        IData GetCreateDate()
        {
            var data = new DictionaryData("ComputerInfo", false);
            data.Id = new IDField("Name", "CreateDate");
            data.Add("Value", DateTime.Now.ToString("o"));
            return data;
        }

        IData GetTotalMemory()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "TotalMemory");
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_ComputerSystem"))
                {
                    foreach (var o in searcher.Get())
                    {
                        var obj = (ManagementObject)o;
                        // TotalPhysicalMemory is in bytes, and 1048576 is 1024 × 1024, so
                        // 8589934592 bytes gives "8192 MB" after rounding to whole megabytes.
                        var value = Convert.ToString(Math.Round(Convert.ToDouble(obj.Properties["TotalPhysicalMemory"].Value) / 1048576.0, 0)) + " MB";
                        data.Add("Value", value);
                    }
                }
            }
            catch { }
            // When WMI fails, the record is returned with only its Id and no Value field.
            return data;
        }

        IData GetComputerInfo()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "OS(WMI)");
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                {
                    // Concatenates one line per property that is present, for each
                    // Win32_OperatingSystem instance returned. If none are returned, Value is an
                    // empty string.
                    string dataStr = "";
                    foreach (var o in searcher.Get())
                    {
                        var obj = (ManagementObject)o;
                        if (obj["Caption"] != null) dataStr += "Operating System Name: " + obj["Caption"].ToString() + "\n";
                        if (obj["OSArchitecture"] != null) dataStr += "Operating System Architecture: " + obj["OSArchitecture"].ToString() + "\n";
                        if (obj["CSDVersion"] != null) dataStr += "Operating System Service Pack: " + obj["CSDVersion"].ToString() + "\n";
                    }
                    data.Add("Value", dataStr);
                }
            }
            catch { }
            return data;
        }

        IData GetProcessorInfo()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "CPU");
            try
            {
                using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    string dataStr = "";
                    // Numbers processors from 1, so two sockets give "CPU1: …" and "CPU2: …"
                    // lines.
                    int i = 1;
                    foreach (var o in searcher.Get())
                    {
                        var obj = (ManagementObject)o;
                        dataStr += "CPU" + i++ + ": ";
                        // A processor without a Name throws here. The catch then drops the whole
                        // CPU record value, including lines already built.
                        dataStr += obj["Name"].ToString();
                        dataStr += "\n";
                    }
                    data.Add("Value", dataStr);
                }
            }
            catch { }
            return data;
        }
        /// <summary>
        /// Reports the bitness of this process, not of the OS: a 32-bit process on a 64-bit Windows
        /// returns false.
        /// </summary>
        public static bool Is64Bit()
        {
            if (IntPtr.Size == 8)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// No try block here, unlike the WMI and registry records, so an exception from Environment
        /// would end the enumeration in GetData.
        /// </summary>
        IData GetOSEnvironment()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "OS(Environment)");
            var info = new StringBuilder(string.Empty);
            info.AppendFormat("Operation System:  {0}", Environment.OSVersion);
            info.Append("\n");
            info.AppendFormat("Framework:  {0}", Environment.Version);
            info.Append("\n");
            info.AppendFormat("ProcessorCount {0}", Environment.ProcessorCount);
            info.Append("\n");
            info.AppendFormat("Is64BitProcess {0}", Is64Bit());
            // Stores the StringBuilder itself; its text appears wherever the value is converted
            // with ToString, as ConvertFromIData does.
            data.Add("Value", info);
            return data;
        }

        IData GetFrameworkInstalledVersions()
        {
            var data = new DictionaryData("ComputerInfo");
            data.Id = new IDField("Name", "Frameworks");
            var info = new StringBuilder(string.Empty);
            try
            {
                // Opens the LocalMachine hive. If the NDP key is missing, ndpKey is null and the
                // next line throws into the empty catch, leaving an empty list.
                using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
                using (RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
                {
                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        // Only subkeys whose names start with "v" are treated as framework
                        // versions.
                        if (versionKeyName.StartsWith("v"))
                        {

                            using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                            {
                                string name = (string)versionKey.GetValue("Version", "");
                                string sp = versionKey.GetValue("SP", "").ToString();
                                string install = versionKey.GetValue("Install", "").ToString();
                                // A version key with a Version but no Install value is listed as
                                // "v2.0.50727  <Version>". One with Install "1" and an SP value is
                                // listed with "  SP<n>" appended. Install "1" without SP adds no
                                // line here.
                                if (install == "" && name != "")
                                {
                                    info.AppendLine(versionKeyName + "  " + name);
                                }
                                else if (sp != "" && install == "1")
                                {
                                    info.AppendLine(versionKeyName + "  " + name + "  SP" + sp);
                                }

                                // A version key with no Version of its own, for example "v4", is
                                // described by its subkeys. Each subkey line includes the subkey
                                // name, as in "v4  Full  <Version>  SP<n>".
                                if (name == "")
                                {
                                    // A profile subkey without its own Version takes the SP of its version
                                    // key, not the one of the subkey before it.
                                    string parentSp = sp;
                                    foreach (string subKeyName in versionKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey subKey = versionKey.OpenSubKey(subKeyName))
                                        {
                                            name = (string)subKey.GetValue("Version", "");
                                            sp = name != "" ? subKey.GetValue("SP", "").ToString() : parentSp;
                                            install = subKey.GetValue("Install", "").ToString();
                                            // A subkey without Install is listed with only the
                                            // parent key name and its Version, which may be empty.
                                            if (install == "")
                                            {
                                                info.AppendLine(versionKeyName + "  " + name);
                                            }
                                            else
                                            {
                                                if (sp != "" && install == "1")
                                                {
                                                    info.AppendLine(versionKeyName + "  " + subKeyName + "  " + name + "  SP" + sp);
                                                }
                                                else if (install == "1")
                                                {
                                                    info.AppendLine(versionKeyName + "  " + subKeyName + "  " + name);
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
            {

            }
            // Whatever was appended before an exception is kept, so a partial list can be
            // reported.
            data.Add("Value", info);
            return data;
        }

        public static void Send()
        {
            Statistic.Instance.SendEvent(new ComputerInfoEvent());
        }


        /// <summary>
        /// Aggregation keeps this instance and discards the passed event, so the newest snapshot
        /// wins.
        /// </summary>
        public IAggregateEvent Aggregate(IAggregateEvent data)
        {
            return this;
        }
    }
}
