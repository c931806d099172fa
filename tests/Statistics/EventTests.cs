/*
 * Tests the statistics events and helpers that write into an SQLite statistics file: machine data,
 * working time, performance counters and daily service restarts. It also covers local variables,
 * the upload copy of the file, the bounded event collector and the nested JSON builder. Each test
 * starts the pipeline on its own file with StatisticsFile.Start and reads rows back by Name with
 * StatisticsFile.Read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Storage;
using Xunit;
using static Alnotor.Tests.Statistics.StatisticsFile;

namespace Alnotor.Tests.Statistics
{
    public class EventTests : StatisticsFileTest
    {
        [Fact]
        public void ComputerInfoEvent_StoresTheMachineRows_KeepsTheCreateDateAndDrivesOnlyWhenAsked()
        {
            Start(_file, "");

            // The computer-info-only send writes ComputerInfo rows but no Drive rows. The full
            // Send below adds the Drive rows.
            ComputerInfoEvent.SendOnlyComputerInfo();
            var created = Read(_file, "", "ComputerInfo", "CreateDate")["Value"];
            var started = Read(_file, "", "ComputerInfo", "LastStartDate")["Value"];
            Assert.Contains("ProcessorCount " + Environment.ProcessorCount, (string)Read(_file, "", "ComputerInfo", "OS(Environment)")["Value"]);
            Assert.Null(Read(_file, "", "Drive", "/(MB Avaliable/Total)"));

            // The pause makes the second LastStartDate differ from the first, while CreateDate
            // must keep the value written first.
            System.Threading.Thread.Sleep(20);
            ComputerInfoEvent.Send();

            Assert.Equal(created, Read(_file, "", "ComputerInfo", "CreateDate")["Value"]);
            Assert.NotEqual(started, Read(_file, "", "ComputerInfo", "LastStartDate")["Value"]);
            Assert.NotNull(Read(_file, "", "Drive", "/(MB Avaliable/Total)"));
        }

        [Fact]
        public void PerformanceInfoEvent_StoresTheWorkingTimeEachTimeAndTheCountersEverySeventhSend()
        {
            Start(_file, "");
            // Moving the start back by an hour makes WorkingTime begin with 01:00:.
            PerformanceInfoEvent.StartTime = DateTime.Now.AddHours(-1);

            // Sends until the counters come, so the count does not depend on earlier sends.
            int sends = 0;
            while (Read(_file, "", "Performance", "HandleCount") == null && sends < 7)
            {
                PerformanceInfoEvent.Send();
                sends++;
            }
            Assert.StartsWith("01:00:", (string)Read(_file, "", "ComputerInfo", "WorkingTime")["Value"]);
            // Once the counters have appeared, seven more sends reach the next counter write. The
            // memory row has then been written twice, so its Count is 2.
            for (int i = 0; i < 7; i++)
            {
                PerformanceInfoEvent.Send();
            }

            var row = Read(_file, "", "Performance", "Process Working memory(MB)");
            Assert.Equal(2L, row["Count"]);
        }

        [Fact]
        public void RestartCounterEvent_CountsTheServiceStartsOfEachDay()
        {
            // Points the event log at a local store in the test folder, so the test can create a
            // source and write entries itself.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _folder.File("eventlog"));
            try
            {
                EventLog.CreateEventSource("MobileSmartsServerManager", "MobileSmartsServerLog");
                for (int i = 0; i < 3; i++)
                {
                    // Three entries carry id 15001. The single 15002 entry written after them must
                    // not be counted.
                    EventLog.WriteEntry("MobileSmartsServerManager", "started", EventLogEntryType.Information, 15001);
                }
                EventLog.WriteEntry("MobileSmartsServerManager", "stopped", EventLogEntryType.Information, 15002);
                Start(_file, "");

                RestartCounterEvent.Send();

                // The row name includes today's date in dd_MM_yyyy form, so each day has its own
                // count.
                var row = Read(_file, "", "CounterPerDay", string.Format("RestartCount_{0:dd_MM_yyyy}", DateTime.Now));
                Assert.Equal(3L, row["Count"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }

        [Fact]
        public void LocalVariables_AreKeptUntilTheFileOpensAndReadBackAfter()
        {
            var storage = Start(_file, "secret");

            // The second call, with false, does not replace the value stored by the first call.
            storage.StoreLocalVar("Installed", "yes", true);
            storage.StoreLocalVar("Installed", "no", false);
            Assert.Equal("yes", storage.GetLocalVar("Installed"));

            // Sending any event opens the file, which writes the held variable into the Variable
            // table.
            Send(Record("T", "a", "Value", "1"));

            Assert.Equal("yes", Read(_file, "secret", "Variable", "Installed")["Value"]);
            // A new storage over the same file reads the variable back, and an unknown name gives
            // null.
            var reopened = Start(_file, "secret");
            Assert.Equal("yes", reopened.GetLocalVar("Installed"));
            Assert.Null(reopened.GetLocalVar("Missing"));
        }

        [Fact]
        public void GetStreamToSend_GivesACopyThatIsDeletedWhenDisposed()
        {
            var storage = Start(_file, "");
            Send(Record("T", "a", "Value", "1"));

            string copy;
            // The stream is over a copy whose name has _sending appended and whose length matches
            // the file. Disposing the stream deletes the copy and leaves the original in place.
            using (var stream = (FileStream)storage.GetStreamToSend())
            {
                copy = stream.Name;
                Assert.Equal(_file + "_sending", copy);
                Assert.Equal(new FileInfo(_file).Length, stream.Length);
            }

            Assert.False(File.Exists(copy));
            Assert.True(File.Exists(_file));
        }

        [Fact]
        public void SimpleEventCollector_RejectsEventsPastItsCapacityUntilRoomIsFreed()
        {
            // With a capacity of two, a third event and a null event are both refused, but only
            // the over-capacity event counts as rejected.
            var collector = new SimpleEventCollector(2);
            var evnt = new SimpleEvent(null);

            Assert.True(collector.AddEvent(evnt));
            Assert.True(collector.AddEvent(evnt));
            Assert.False(collector.AddEvent(evnt));
            Assert.False(collector.AddEvent(null));
            Assert.Equal(1, collector.GetRejectedCount());

            // GetDataToStore(1) hands out one event and frees one slot, so the next add succeeds.
            // GetDataToStore(0) then returns both events still held.
            Assert.Single(collector.GetDataToStore(1));
            Assert.True(collector.AddEvent(evnt));
            Assert.Equal(2, collector.GetDataToStore(0).Count());
        }

        [Fact]
        public void YandexMetricaData_BuildsNestedJson()
        {
            var data = new YandexMetricaData("WizardProcess");
            // Linking the same field a second time returns false. The linked type appears as an
            // escaped JSON string in the field's value.
            Assert.True(data.LinkFieldTypeToNestedData("TimeSpent", "number"));
            Assert.False(data.LinkFieldTypeToNestedData("TimeSpent", "number"));
            Assert.Equal("{\"TimeSpent\":\"{\\\"__type\\\": \\\"number:#System\\\" }\"}", data.GetJsonData().Single());

            // A path of names builds nested objects. A second link of Seconds with 61 is refused,
            // so the first value 60 stays and is written as 60.0.
            Assert.True(data.SetNestedValue(new[] { "Finished", "Welcome", "TimeSpent" }, "00:01:00"));
            Assert.True(data.LinkFieldsToNestedData("Seconds", 60));
            Assert.False(data.LinkFieldsToNestedData("Seconds", 61));

            string nested = "{\"Finished\":{\"Welcome\":{\"TimeSpent\":\"00:01:00\"}},\"Seconds\":60.0}";
            Assert.Equal(nested, data.GetJsonData().Single());
            // An empty path is refused and leaves the JSON unchanged.
            Assert.False(data.SetNestedValue(new string[0], 1.0));
            Assert.Equal(nested, data.GetJsonData().Single());
        }
    }
}
