using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// One record for a statistics table: the table's name, the record's key and its fields.
    /// </summary>
    public interface IData
    {
        string Table { get; }

        IDField Id { get; set; }

        /// <summary>
        /// True: a saved record with the same key is rewritten. False: the saved record is kept.
        /// </summary>
        bool Replace { get; set; }

        IEnumerable<KeyValuePair<string, object>> Fields { get; }
    }

    /// <summary>
    /// A record that is merged with its saved version before it is written back.
    /// </summary>
    public interface IAggregateData : IData
    {
        IData Aggregate(IData saved);
    }

    /// <summary>
    /// The key field of a record: its column name and value.
    /// </summary>
    public class IDField
    {
        public IDField(string fieldName, object value)
        {
            FieldName = fieldName;
            Value = value;
        }

        public string FieldName { get; }

        public object Value { get; }
    }
}
