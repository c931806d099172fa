using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// A table of the statistics file with its columns by name. Reads and writes go through the
    /// connection.
    /// </summary>
    public class StatisticTable
    {
        /// <summary>
        /// A table that is not in the file yet.
        /// </summary>
        public StatisticTable(IDBConnection connection, string table)
        {
            Connection = connection;
            Table = table;
            Columns = new Dictionary<string, StatisticField>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A table read from the file with its columns.
        /// </summary>
        public StatisticTable(IDBConnection connection, string table, IEnumerable<StatisticField> fields) : this(connection, table)
        {
            foreach (StatisticField field in fields)
            {
                Columns[field.Name] = field;
            }
            Exist = true;
        }

        public string Table { get; }

        public bool Exist { get; set; }

        public Dictionary<string, StatisticField> Columns { get; }

        internal IDBConnection Connection { get; }

        public void AddColumn(string name, Type type, bool isKey)
        {
            Columns[name] = new StatisticField(name, type, isKey, true);
        }

        public StatisticField GetColumn(string name)
        {
            StatisticField field;
            return Columns.TryGetValue(name, out field) ? field : null;
        }

        public IData GetById(IDField id)
        {
            return Connection.GetByField(this, id.FieldName, id.Value).FirstOrDefault();
        }

        public void Add(IData data, bool? exist)
        {
            Connection.Add(this, data, exist);
        }
    }
}
