using System;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage
{
    /// <summary>
    /// Counters that are merged with the saved row of the same key instead of replacing it.
    /// </summary>
    public class DictionaryAggregateData : DictionaryData, IAggregateData
    {
        private const string ID_FIELD = "Name";
        private const string DAY_FIELD = "Day";
        private const string COUNT_FIELD = "Count";
        private const string VALUE_FIELD = "Value";
        private const string MAX_FIELD = "Max";

        private readonly Action<DictionaryData, IDictionary<string, object>> _merge;

        private DictionaryAggregateData(string table, string id, Action<DictionaryData, IDictionary<string, object>> merge)
            : base(table, false)
        {
            Id = new IDField(ID_FIELD, id);
            _merge = merge;
        }

        /// <summary>
        /// A day's counter. Merged with the saved one, it adds count when increment is true and takes
        /// count as the new value when it is false.
        /// </summary>
        public static DictionaryAggregateData CreatePerDayCounter(string table, string id, DateTime day, bool increment, int count)
        {
            var data = new DictionaryAggregateData(table, id, (result, saved) =>
            {
                result.Add(COUNT_FIELD, increment ? ToLong(saved, COUNT_FIELD) + count : count);
            });
            data.Add(DAY_FIELD, day.ToString("yyyy-MM-dd"));
            data.Add(COUNT_FIELD, count);
            return data;
        }

        /// <summary>
        /// A running average of value with its sample count and the largest sample. Merging counts the
        /// new sample in.
        /// </summary>
        public static DictionaryAggregateData CreateDoubleAVGCounter(string table, string id, double value, double max)
        {
            var data = new DictionaryAggregateData(table, id, (result, saved) =>
            {
                long count = ToLong(saved, COUNT_FIELD);
                result.Add(VALUE_FIELD, (ToDouble(saved, VALUE_FIELD) * count + value) / (count + 1));
                result.Add(COUNT_FIELD, count + 1);
                result.Add(MAX_FIELD, Math.Max(ToDouble(saved, MAX_FIELD), max));
            });
            data.Add(VALUE_FIELD, value);
            data.Add(COUNT_FIELD, 1);
            data.Add(MAX_FIELD, max);
            return data;
        }

        /// <summary>
        /// The merged record: this record's fields over the saved ones, the counters merged.
        /// </summary>
        public IData Aggregate(IData saved)
        {
            var savedFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in saved.Fields)
            {
                savedFields[field.Key] = field.Value;
            }

            var result = new DictionaryData(Table, true);
            _merge(result, savedFields);
            foreach (var field in Fields)
            {
                if (!result.Fields.ContainsKey(field.Key))
                {
                    result.Add(field.Key, field.Value);
                }
            }
            return result;
        }

        private static long ToLong(IDictionary<string, object> fields, string name)
        {
            return Convert.ToInt64(SavedValue(fields, name));
        }

        private static double ToDouble(IDictionary<string, object> fields, string name)
        {
            return Convert.ToDouble(SavedValue(fields, name));
        }

        /// <summary>
        /// The saved value, or 0 when the row has none.
        /// </summary>
        private static object SavedValue(IDictionary<string, object> fields, string name)
        {
            object value;
            return fields.TryGetValue(name, out value) && value != null && !(value is DBNull) ? value : 0;
        }
    }
}
