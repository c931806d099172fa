using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// A database file that statistics tables are written to.
    /// </summary>
    public interface IDBConnection
    {
        /// <summary>
        /// Reads the tables that the file already holds.
        /// </summary>
        void Init();

        bool IsOpened { get; }

        bool Open(bool immediately);

        void Close();

        StatisticTable GetTable(string table);

        void Add(StatisticTable table, IData data, bool? exist);

        IEnumerable<IData> GetByField(StatisticTable table, string field, object value);

        Stream GetStream();
    }
}
