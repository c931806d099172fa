/*
 * A record whose fields live in a case-sensitive dictionary, with the explicit IData.Fields
 * handing out that same dictionary as a key-value sequence.
 */
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// A record whose fields are kept in a dictionary. Add throws on a repeated key.
    /// </summary>
    public class DictionaryData : IData
    {
        /// <summary>
        /// Replace defaults to true, so a saved record with the same key is rewritten.
        /// </summary>
        public DictionaryData(string table) : this(table, true)
        {
        }

        public DictionaryData(string table, bool replace)
        {
            Table = table;
            Replace = replace;
            // The default comparer is case-sensitive, so "Count" and "count" would be two
            // different fields.
            Fields = new Dictionary<string, object>();
        }

        public string Table { get; }

        public IDField Id { get; set; }

        public bool Replace { get; set; }

        public Dictionary<string, object> Fields { get; }

        IEnumerable<KeyValuePair<string, object>> IData.Fields
        {
            get { return Fields; }
        }

        public void Add(string key, object value)
        {
            Fields.Add(key, value);
        }
    }
}
