/*
 * Helpers shared by the statistics tests. A base class gives each test a stats.db path in its own
 * temporary folder, and static methods start the statistics pipeline over a file, build and send
 * records, and read a row back. Start initialises the shared Statistic.Instance with a new
 * storage, and Send goes through that same instance.
 */
using System.Collections.Generic;
using Alnotor.Infrastructure.Statistics;
using Alnotor.Infrastructure.Statistics.Event;
using Alnotor.Infrastructure.Statistics.Processor;
using Alnotor.Infrastructure.Statistics.StatisticConfigurations;
using Alnotor.Infrastructure.Statistics.Storage;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using Alnotor.Infrastructure.Statistics.Storage.SQLite;
using Xunit;

namespace Alnotor.Tests.Statistics
{
    /// <summary>
    /// A test with a statistics file of its own, in a folder removed at the end.
    /// </summary>
    public abstract class StatisticsFileTest : System.IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets a fresh folder and
        /// no file carries over between tests.
        /// </summary>
        protected readonly TempFolder _folder = new TempFolder();
        protected readonly string _file;

        protected StatisticsFileTest()
        {
            _file = _folder.File("stats.db");
        }

        public void Dispose()
        {
            _folder.Dispose();
        }
    }

    /// <summary>
    /// Starts the statistics pipeline over a file the way the programs do, and reads rows back.
    /// </summary>
    public static class StatisticsFile
    {
        public static DBStatisticStorage Start(string file, string password, bool autoStart = true, List<IEventProcessor> additional = null)
        {
            var storage = new DBStatisticStorage(new SQLiteFile(file, password));
            // The tests read rows right after Send, which relies on this processor handling each
            // event during the call.
            Statistic.Instance.Init(new MultiProcStatisticConfiguration(TargetStatisticType.All)
            {
                AutoStart = autoStart,
                EventProcessor = new ImmediatelyEventProcessor(),
                Storage = storage,
                AdditionalProcessors = additional
            });
            return storage;
        }

        public static void Send(IData data)
        {
            Statistic.Instance.SendEvent(new SimpleEvent(data));
        }

        public static DictionaryData Record(string table, object id, string field, object value, bool replace = true)
        {
            // Rows are keyed by a Name column. The replace flag decides whether a later record
            // with the same Name overwrites the stored row, as StorageTests checks.
            var data = new DictionaryData(table, replace) { Id = new IDField("Name", id) };
            data.Add(field, value);
            return data;
        }

        /// <summary>
        /// The row with that Name, or null.
        /// </summary>
        public static Dictionary<string, object> Read(string file, string password, string table, object id)
        {
            using (var connection = new SQLiteFile(file, password))
            {
                // Uses a separate connection with the same password, and the test fails right here
                // if Open(false) does not succeed.
                connection.Init();
                Assert.True(connection.Open(false));
                try
                {
                    // The row's fields come back as a dictionary keyed by column name, and a
                    // missing row gives null.
                    var data = (DictionaryData)connection.GetTable(table).GetById(new IDField("Name", id));
                    return data == null ? null : data.Fields;
                }
                finally
                {
                    // Closing in finally releases the file even when the lookup throws.
                    connection.Close();
                }
            }
        }
    }
}
