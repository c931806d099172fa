using System;
using System.Collections.Generic;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    /// <summary>
    /// The Variable table: one value a name. A value given while the file is closed is kept until
    /// SaveNewVariables runs with the file open.
    /// </summary>
    public class VariableStatisticTable
    {
        private const string ID_FIELD = "Name";
        private const string VALUE_FIELD = "Value";

        private readonly StatisticTable _table;
        private readonly Dictionary<string, DictionaryData> _notSaved = new Dictionary<string, DictionaryData>();

        public VariableStatisticTable(StatisticTable table)
        {
            _table = table;
        }

        public bool HasNotSavedVars
        {
            get
            {
                lock (_notSaved)
                {
                    return _notSaved.Count > 0;
                }
            }
        }

        /// <summary>
        /// Without replace, a value already saved or waiting under that name is kept.
        /// </summary>
        public void AddVar(string name, string value, bool replace)
        {
            var data = new DictionaryData(_table.Table, replace) { Id = new IDField(ID_FIELD, name) };
            data.Add(VALUE_FIELD, value);
            if (_table.Connection.IsOpened)
            {
                _table.Add(data, null);
                return;
            }
            lock (_notSaved)
            {
                if (replace || !_notSaved.ContainsKey(name))
                {
                    _notSaved[name] = data;
                }
            }
        }

        /// <summary>
        /// Writes the waiting values when the file is open; otherwise they keep waiting.
        /// </summary>
        public void SaveNewVariables()
        {
            if (!_table.Connection.IsOpened)
            {
                return;
            }
            lock (_notSaved)
            {
                foreach (DictionaryData data in _notSaved.Values)
                {
                    _table.Add(data, null);
                }
                _notSaved.Clear();
            }
        }

        /// <summary>
        /// The waiting value, else the saved one (the file is opened for the read when it is closed),
        /// else null.
        /// </summary>
        public string GetVar(string name)
        {
            lock (_notSaved)
            {
                DictionaryData waiting;
                if (_notSaved.TryGetValue(name, out waiting))
                {
                    return (string)waiting.Fields[VALUE_FIELD];
                }
            }

            IDBConnection connection = _table.Connection;
            bool opened = !connection.IsOpened && connection.Open(false);
            try
            {
                IData saved = connection.IsOpened ? _table.GetById(new IDField(ID_FIELD, name)) : null;
                if (saved == null)
                {
                    return null;
                }
                foreach (KeyValuePair<string, object> field in saved.Fields)
                {
                    if (string.Equals(field.Key, VALUE_FIELD, StringComparison.OrdinalIgnoreCase))
                    {
                        return field.Value as string;
                    }
                }
                return null;
            }
            finally
            {
                if (opened)
                {
                    connection.Close();
                }
            }
        }
    }
}
