/*
 * Adapts an IDBConnection to IStatisticStorage: records passed to Store are written table by table
 * through StatisticTable objects taken from the connection, and named string variables are kept in
 * a VariableStatisticTable over the "Variable" table. Opening can be deferred: Open(false) with no
 * unsaved variables only sets a flag, and the next Store call does the real open. Each public
 * member checks for a null connection and then does nothing or returns null or false. Errors
 * raised by the connection are swallowed.
 */
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.DB
{
    public class DBStatisticStorage : IStatisticStorage
    {
        private const string VARIABLE_TABLE = "Variable";

        protected readonly IDBConnection _dbConnection;
        /// <summary>
        /// Set when an open was postponed; Store and Open consume it and Close clears it.
        /// </summary>
        private bool _needOpen = false;
        private VariableStatisticTable _variables;

        public DBStatisticStorage(IDBConnection connection)
        {
            _dbConnection = connection;
            if (_dbConnection != null)
            {
                _dbConnection.Init();
            }
        }

        /// <summary>
        /// Built on first use from the connection's "Variable" table, so callers must rule out a
        /// null connection before reading it.
        /// </summary>
        private VariableStatisticTable Variables
        {
            get
            {
                if (_variables == null)
                {
                    _variables = new VariableStatisticTable(_dbConnection.GetTable(VARIABLE_TABLE));
                }
                return _variables;
            }
        }

        /// <summary>
        /// Any exception, including one from a null connection, yields null instead of a stream.
        /// </summary>
        public Stream GetStreamToSend()
        {
            try
            {
                return _dbConnection.GetStream();
            }
            catch
            {
                return null;
            }
        }

        public void StoreLocalVar(string fieldName, string obj, bool replace)
        {
            if (_dbConnection != null)
            {
                Variables.AddVar(fieldName, obj, replace);
            }
        }

        public string GetLocalVar(string fieldName)
        {
            if (_dbConnection == null) { return null; }

            return Variables.GetVar(fieldName);
        }

        /// <summary>
        /// Writes one record, and only while the connection is open. With Replace unset and a
        /// usable id (non-null, and if it is an int then above 0), the stored row is read first; if
        /// one is found and the record is IAggregateData, the aggregated result replaces that row.
        /// Otherwise the record is added, and Add is told whether the row exists: true or false
        /// after a lookup, null when no lookup ran. Example: id 5 with no stored row passes false;
        /// id 0 skips the lookup and passes null.
        /// </summary>
        private void Store(IData data)
        {
            if (_dbConnection == null || !_dbConnection.IsOpened)
            {
                return;
            }

            try
            {
                if (data == null)
                {
                    return;
                }

                string table = data.Table;
                IDField id = data.Id;
                if (string.IsNullOrEmpty(table))
                {
                    return;
                }

                StatisticTable statTable = _dbConnection.GetTable(table);
                IData saved = null;
                bool isSaved = false;

                if (!data.Replace)
                {
                    if (id != null && id.Value != null)
                    {
                        if (!(id.Value is int) || (id.Value is int && (int)id.Value > 0))
                        {
                            saved = statTable.GetById(id);
                            isSaved = true;
                        }
                    }

                    if (saved != null && data is IAggregateData)
                    {
                        try
                        {
                            saved = ((IAggregateData)data).Aggregate(saved);
                            saved.Id = id;
                            saved.Replace = true;
                            statTable.Add(saved, true);
                        }
                        catch
                        {

                        }
                        return;
                    }
                }

                statTable.Add(data, isSaved ? (bool?)(saved != null) : null);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs a postponed open first, so records stored after Open(false) reach an opened
        /// connection.
        /// </summary>
        public void Store(IEnumerable<IData> list)
        {
            if (list == null)
            {
                return;
            }

            if (_needOpen)
            {
                Open(true);
            }

            foreach (IData data in list)
            {
                Store(data);
            }
        }

        /// <summary>
        /// Opens nothing and marks the open as pending when no open is already pending, the call is
        /// not immediate and no variables wait to be saved. Any other combination clears the flag
        /// and opens now.
        /// </summary>
        public bool Open(bool immediately)
        {
            if (_dbConnection == null)
            {
                return false;
            }

            if (!_needOpen && !immediately && !Variables.HasNotSavedVars)
            {
                _needOpen = true;
                return false;
            }
            else
            {
                _needOpen = false;
                return InternalOpenConnection(false);
            }            
        }
        
        /// <summary>
        /// Pending variables are saved right after the connection's Open call, whatever that call
        /// returned; any exception makes the result false.
        /// </summary>
        private bool InternalOpenConnection(bool immediately)
        {
            if (_dbConnection == null)
            {
                return false;
            }

            try
            {
                bool result = _dbConnection.Open(immediately);
                Variables.SaveNewVariables();

                return result;
            }
            catch
            {

            }

            return false;
            
        }

        /// <summary>
        /// Also drops a postponed open, so a later Store does not reopen the connection.
        /// </summary>
        public void Close()
        {
            try
            {
                _dbConnection.Close();
            }
            catch
            {

            }
            _needOpen = false;
        }

    }
}
