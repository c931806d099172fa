/*
 * Starts the Statistic singleton with an SQLite-backed storage and the immediate processor. With
 * AutoStart, each sent event is processed as soon as it is queued. The run sends one computer
 * event, seven performance events and one restart event, then writes and reads back a local
 * variable and reports the size of the stream to send.
 */
using System;
using System.IO;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;

namespace Examples
{
    /// <summary>
    /// statistics &lt;file&gt;: the server's part: machine and process events stored in an SQLite file.
    /// </summary>
    static class StatisticsExample
    {
        public static void Run(string[] args)
        {
            // args[0] is the SQLite file path.
            var storage = new DBStatisticStorage(new SQLiteFile(args[0], ""));
            Statistic.Instance.Init(new MultiProcStatisticConfiguration(TargetStatisticType.All)
            {
                AutoStart = true,
                EventProcessor = new ImmediatelyEventProcessor(),
                Storage = storage
            });
            PerformanceInfoEvent.StartTime = DateTime.Now;

            ComputerInfoEvent.Send();
            for (int i = 0; i < 7; i++)
            {
                PerformanceInfoEvent.Send();
            }
            RestartCounterEvent.Send();

            // With replace set to true, each run overwrites the previous LastRun value.
            storage.StoreLocalVar("LastRun", DateTime.Now.ToString("o"), true);
            Console.WriteLine("LastRun: " + storage.GetLocalVar("LastRun"));

            using (Stream stream = storage.GetStreamToSend())
            {
                // A null stream is reported as none rather than dereferenced.
                Console.WriteLine("Stream to send: " + (stream == null ? "none" : stream.Length + " bytes"));
            }
        }
    }
}
