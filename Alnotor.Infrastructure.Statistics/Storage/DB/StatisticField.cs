using System;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// A column of a statistics table.
    /// </summary>
    public class StatisticField
    {
        public StatisticField(string name, Type dataType, bool isKey, bool isNew)
        {
            Name = name;
            DataType = dataType;
            IsKey = isKey;
            IsNew = isNew;
        }

        public string Name { get; }

        public Type DataType { get; }

        public bool IsKey { get; }

        /// <summary>
        /// True for a column added at run time, false for one read from the file.
        /// </summary>
        public bool IsNew { get; }
    }
}
