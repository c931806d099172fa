/*
 * Tests the SQLite-backed statistics storage through the same pipeline the programs use. The cases
 * cover tables and columns made from the records sent, replacing versus keeping rows, per-day and
 * average counters, and password protection. They also cover events sent before the start, a file
 * made again after deletion, the shared write mutex, and routing to additional processors. Every
 * test writes through Send and checks by reopening the file with Read.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Xunit;
using static Alnotor.Tests.Statistics.StatisticsFile;

namespace Alnotor.Tests.Statistics
{
    public class StorageTests : StatisticsFileTest
    {
        [Fact]
        public void SentEvents_AreStoredInANewTableMadeFromTheFirstRecord()
        {
            Start(_file, "secret");

            // The Install table does not exist yet, so it is made from this first record.
            Send(Record("Install", "Product", "Value", "Retail15"));
            Send(Record("Install", "Minutes", "Value", 2.5));

            Assert.Equal("Retail15", Read(_file, "secret", "Install", "Product")["Value"]);
            // The double 2.5 comes back as the text 2.5.
            Assert.Equal("2.5", Read(_file, "secret", "Install", "Minutes")["Value"]);
        }

        [Fact]
        public void AReplacingRecordRewritesTheSavedRow_AKeepingOneLeavesIt()
        {
            Start(_file, "");

            Send(Record("T", "replaced", "Value", "first"));
            // With replace false, the first value written for kept stays, while replaced takes the
            // later value.
            Send(Record("T", "kept", "Value", "first", replace: false));
            Send(Record("T", "replaced", "Value", "second"));
            Send(Record("T", "kept", "Value", "second", replace: false));

            Assert.Equal("second", Read(_file, "", "T", "replaced")["Value"]);
            Assert.Equal("first", Read(_file, "", "T", "kept")["Value"]);
        }

        [Fact]
        public void PerDayCounters_AddWhenIncrementing_TakeTheNewCountOtherwise()
        {
            Start(_file, "");
            var day = new DateTime(2026, 12, 1);

            // With increment true the counts add up, so 2 plus 3 gives 5. With false the newer
            // count 3 replaces 2.
            Send(DictionaryAggregateData.CreatePerDayCounter("Counter", "added", day, true, 2));
            Send(DictionaryAggregateData.CreatePerDayCounter("Counter", "added", day, true, 3));
            Send(DictionaryAggregateData.CreatePerDayCounter("Counter", "taken", day, false, 2));
            Send(DictionaryAggregateData.CreatePerDayCounter("Counter", "taken", day, false, 3));

            Assert.Equal(5L, Read(_file, "", "Counter", "added")["Count"]);
            Assert.Equal(3L, Read(_file, "", "Counter", "taken")["Count"]);
        }

        [Fact]
        public void AverageCounters_CountEachNewSampleIn()
        {
            Start(_file, "");

            // The mean of 10, 40 and 4 is 54 divided by 3, which is 18. Count is 3 and Max holds
            // the largest sample, 40.
            Send(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "cpu", 10, 10));
            Send(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "cpu", 40, 40));
            Send(DictionaryAggregateData.CreateDoubleAVGCounter("Avg", "cpu", 4, 4));

            var row = Read(_file, "", "Avg", "cpu");
            Assert.Equal(18.0, row["Value"]);
            Assert.Equal(3L, row["Count"]);
            Assert.Equal(40.0, row["Max"]);
        }

        [Fact]
        public void AFieldNotInTheTable_BecomesANewColumn()
        {
            Start(_file, "");
            Send(Record("T", "a", "Value", "1"));

            var second = Record("T", "b", "Value", "2");
            // Extra is not a column yet, so the table gains one, and the older row a reads it as
            // DBNull.
            second.Add("Extra", 7);
            Send(second);

            Assert.Equal(7L, Read(_file, "", "T", "b")["Extra"]);
            Assert.Equal(DBNull.Value, Read(_file, "", "T", "a")["Extra"]);
        }

        [Fact]
        public void AFileMadeWithAPassword_OpensOnlyWithIt()
        {
            Start(_file, "secret");
            Send(Record("T", "a", "Value", "1"));

            // A plain SQLiteConnection without the password cannot read the table, and Read with a
            // different password finds no row.
            using (var plain = new SQLiteConnection("Data Source=" + _file))
            {
                plain.Open();
                var command = plain.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM T";
                Assert.Throws<SQLiteException>(() => command.ExecuteScalar());
            }
            Assert.Null(Read(_file, "other", "T", "a"));
        }

        [Fact]
        public void EventsSentBeforeTheStart_AreStoredOnceItStarts()
        {
            Start(_file, "", autoStart: false);
            Send(Record("T", "early", "Value", "1"));
            // Before the start the row must not be in the file, whether or not the file exists
            // yet.
            Assert.False(File.Exists(_file) && Read(_file, "", "T", "early") != null);

            // The real start writes the event that was held back.
            Start(_file, "");

            Assert.Equal("1", Read(_file, "", "T", "early")["Value"]);
        }

        [Fact]
        public void AFileDeletedWithoutAPassword_GetsItsTablesMadeAgain()
        {
            Start(_file, "");
            Send(Record("T", "a", "Value", "1"));
            // The file is deleted while the storage is in use, and the next send must make the
            // table again in a new file.
            File.Delete(_file);

            Send(Record("T", "b", "Value", "2"));

            Assert.Equal("2", Read(_file, "", "T", "b")["Value"]);
        }

        [Fact]
        public void TheWriteLock_IsTakenOverFromAWriterThatDied_AndGivenBackWhenAnOpenFails()
        {
            // The handle kept here keeps the mutex alive after its holder ended, as in another process.
            using (var died = new Mutex(false, @"Global\SQLiteFile_MS_MUTEX_FOR_WRITE156498763216587465"))
            {
                // The thread takes the mutex and ends without releasing it, which leaves the mutex
                // abandoned, and the storage must still get the write lock.
                var writer = new Thread(() => died.WaitOne());
                writer.Start();
                writer.Join();
                Start(_file, "");
                Send(Record("T", "a", "Value", "1"));
            }
            // A plain file where a folder is expected makes the open fail. The lock taken for that
            // open must be released, or the read below would block.
            File.WriteAllText(_folder.File("not a folder"), "");
            Assert.False(new SQLiteFile(Path.Combine(_folder.File("not a folder"), "stats.db"), "").Open(false));

            Task<object> read = Task.Run(() => Read(_file, "", "T", "a")["Value"]);

            // The four-second limit makes a lock that stays held fail the test instead of hanging
            // it.
            Assert.True(read.Wait(4000));
            Assert.Equal("1", read.Result);
        }

        [Fact]
        public void AStorageWithoutAConnection_OpensNothing()
        {
            // A null connection gives a failed open rather than an exception.
            Assert.False(new DBStatisticStorage(null).Open(false));
        }

        /// <summary>
        /// Records every event it is handed and stores nothing.
        /// </summary>
        private class RecordingProcessor : IEventProcessor
        {
            public readonly List<IEvent> Events = new List<IEvent>();

            public void Process(IEvent evnt, IStatisticStorage storage)
            {
                Events.Add(evnt);
            }
        }

        [Fact]
        public void AdditionalProcessorsGetEveryEvent_MetricaOnlyEventsGoToThemAlone()
        {
            var additional = new RecordingProcessor();
            Start(_file, "", additional: new List<IEventProcessor> { additional });
            var metrica = new YandexMetricaData("Metrica") { Id = new IDField("Name", "m") };
            metrica.Add("Value", "x");

            Send(Record("T", "a", "Value", "1"));
            // This event, sent with true, reaches the recorder but leaves no Metrica row in the
            // file.
            Statistic.Instance.SendEvent(new YandexMetricaEvent(metrica, true));

            Assert.Equal(2, additional.Events.Count);
            Assert.Null(Read(_file, "", "Metrica", "m"));
        }
    }
}
