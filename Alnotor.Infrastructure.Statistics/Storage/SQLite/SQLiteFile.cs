/*
 * Manages one SQLite database file for statistic tables: it reads the existing table layout into
 * Schema, creates tables and columns on demand from the fields of incoming IData records, and
 * writes records with INSERT or UPDATE statements built from those fields. Non-immediate opens
 * take a machine-wide named mutex so only one holder writes at a time, and Close releases it;
 * immediate opens skip the mutex. The connection and a shared command are created lazily and
 * reused, and a missing or unreadable file is deleted and recreated, which empties Schema and
 * raises OnAfterRecreate. GetStream returns a FileDeleteFileStream over a copy of the file. Most
 * failures are swallowed and reported as false, null or no action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.IO;
using System.Data;
using Alnotor.Infrastructure.Statistics.Storage.DB;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// Работа с файлом sqlite: создание таблиц, запись данных в таблицы
    /// </summary>
    public class SQLiteFile : IDBConnection, IDisposable
    {
        public const string SQLITE_PASSWORD = "<SQLITE_PASSWORD>";   
        /// <summary>
        /// journal mode=Off and Synchronous=Off make SQLite skip the rollback journal and the disk
        /// flush waits; the file name is inserted with string.Format, and GetConnection appends the
        /// password part.
        /// </summary>
        private const string CONNECTION_FORMAT = "Data Source={0};Version=3;journal mode=Off;Synchronous=Off;";
        /// <summary>
        /// Lives in the Global namespace, so every session on the machine sees the same lock.
        /// </summary>
        private const string MUTEX_ID = @"Global\SQLiteFile_MS_MUTEX_FOR_WRITE156498763216587465";
        /// <summary>
        /// Milliseconds GetMutex waits for the lock before giving up.
        /// </summary>
        private const int MUTEX_WAIT = 5000;

        private readonly string _strPassword;
        private SQLiteConnection _connection;
        /// <summary>
        /// Shared command reused by GetByField, CreateTableSQL, Add and IsRecordExist; its
        /// parameters are cleared before each use and CloseInternal disposes it.
        /// </summary>
        private SQLiteCommand _command;
        /// <summary>
        /// Guards the connection, the shared command and Schema.
        /// </summary>
        private readonly object _lockConnection = new object();
        /// <summary>
        /// Non-null only while this instance holds the write mutex or is waiting for it.
        /// </summary>
        private Mutex mutex;
        /// <summary>
        /// Last stream handed out by GetStream; disposed on the next GetStream call or on Dispose.
        /// </summary>
        private FileDeleteFileStream fstream;
        /// <summary>
        /// Started in OpenInternal only when built with withTransaction; new commands join it and
        /// CloseInternal commits it.
        /// </summary>
        private SQLiteTransaction _transaction;
        private bool _withTransaction;

        public event EventHandler OnAfterRecreate;

        public SQLiteFile(string fileName, string strPassword)
        {
            FileName = fileName;
            _strPassword = strPassword;
            Schema = new Dictionary<string, StatisticTable>();
        }

        public SQLiteFile(string fileName, string strPassword, bool withTransaction) : this(fileName, strPassword)
        {
            _withTransaction = withTransaction;
        }

        /// <summary>
        /// Must run before GetTable is used, so tables already in the file are found in Schema; it
        /// opens immediately, so no mutex is taken.
        /// </summary>
        public void Init()
        {
            ReadTableStruct();
        }

        /// <summary>
        /// Путь к файлу, содержащему информацию для статистики
        /// </summary>
        private string FileName { get; }

        /// <summary>
        /// True only between a successful Open and the next Close.
        /// </summary>
        public bool IsOpened { get; private set; }

        /// <summary>
        /// Maps table name to StatisticTable with the default comparer, so lookups are
        /// case-sensitive.
        /// </summary>
        public Dictionary<string, StatisticTable> Schema { get; private set; }

        /// <summary>
        /// Doubles embedded quotes and wraps the name in quotes; null becomes an empty quoted name.
        /// Example: my"tab becomes "my""tab".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Opens without the mutex, rebuilds Schema from the file's table list and closes only if
        /// its own open succeeded. A failure part way leaves Schema with the tables added before
        /// it.
        /// </summary>
        private void ReadTableStruct() 
        {
            bool openSuccess = false;
            try
            {
                openSuccess = Open(true);
                Schema.Clear();
                foreach (string name in GetTables())
                {
                    StatisticField[] fields = ReadTableSchema(name);
                    StatisticTable table = new StatisticTable(this, name, fields);
                    lock (_lockConnection)
                    {
                        Schema.Add(name, table);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (openSuccess)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Yields nothing when the connection is null or the schema query fails, so callers see an
        /// empty table list.
        /// </summary>
        protected virtual IEnumerable<string> GetTables()
        {
            DataTable tables = null;
            try
            {
                tables = Connection?.GetSchema("Tables");
            }
            catch
            {
            }

            if (tables == null)
            {
                yield break;
            }

            foreach (DataRow row in tables.Rows)
            {
                yield return (string)row["TABLE_NAME"];
            }
        }

        /// <summary>
        /// An unknown name gets a new StatisticTable registered in Schema, so repeated calls return
        /// the same instance; the table itself is created in the file later by Add.
        /// </summary>
        public StatisticTable GetTable(string table)
        {
            lock (_lockConnection)
            {
                if (Schema.ContainsKey(table))
                {
                    return Schema[table];
                }

                StatisticTable result = new StatisticTable(this, table);
                Schema.Add(table, result);
                return result;
            }
        }
        
        /// <summary>
        /// Any error stops the read and returns the fields gathered so far.
        /// </summary>
        private StatisticField[] ReadTableSchema(string tablename)
        {
            List<StatisticField> result = new List<StatisticField>();
            try
            {
                using (SQLiteCommand cmd = CreateNewCommand())
                {
                    cmd.CommandText = string.Format("PRAGMA table_info({0});", QuoteIdentifier(tablename));
                    foreach (StatisticField field in GetTableFields(cmd, tablename))
                    {
                        result.Add(field);
                    }
                }
            }
            catch
            {
            }

            return result.ToArray();
        }

        protected virtual IEnumerable<StatisticField> GetTableFields(SQLiteCommand cmd, string tablename)
        {
            using (SQLiteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    yield return new StatisticField((string)r["name"], SQLiteTypeHelper.GetRealType((string)r["type"]), ((long)r["pk"] == 1), false);
                }
            }
        }

        /// <summary>
        /// Creates the folder of FileName when the file is missing; a bare file name has no folder
        /// and is left as is.
        /// </summary>
        protected virtual void ValidateTableFolderPath()
        {
            if (!File.Exists(FileName))
            {
                string path = Path.GetDirectoryName(FileName);
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Stays null when GetConnection fails, and the next access tries again.
        /// </summary>
        private SQLiteConnection Connection
        {
            get
            {
                lock (_lockConnection)
                {
                    if (_connection == null)
                    {
                        _connection = GetConnection();
                    }
                    return _connection;
                }
            }
        }

        private SQLiteCommand GetCommand()
        {
            lock (_lockConnection)
            {
                if (_command == null)
                {
                    _command = CreateNewCommand();
                }
                return _command;
            }
        }

        /// <summary>
        /// Makes sure the folder and file exist, then builds the connection string from
        /// CONNECTION_FORMAT plus the password. On any exception the file is recreated and null is
        /// returned, so the next Connection access retries.
        /// </summary>
        private SQLiteConnection GetConnection()
        {
            try
            {
                ValidateTableFolderPath();

                if (!File.Exists(FileName))
                {
                    RecreateDBFile(FileName);
                }

                SQLiteConnection connection = new SQLiteConnection(string.Format(CONNECTION_FORMAT, FileName) +
                                string.Format("Password={0};", _strPassword));
                if (!string.IsNullOrEmpty(_strPassword))
                {                    
                    connection.SetPassword(_strPassword);
                }

                return connection;
            }
            catch
            {
                RecreateDBFile(FileName);
            }

            return null;
        }

        /// <summary>
        /// Works on FileName. When a password is set, the new file is created by opening without
        /// one and calling ChangePassword. Without a password the file is only deleted, and the next
        /// open creates it empty. In both cases Schema is cleared because the tables are gone.
        /// OnAfterRecreate is raised only when these steps did not throw.
        /// </summary>
        protected virtual void RecreateDBFile(string fileName)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                }
                
                if (!string.IsNullOrEmpty(_strPassword))
                {
                    // Opening a file that is absent creates it, and ChangePassword then sets the
                    // password on the new empty database.
                    SQLiteConnection tmpConnection = new SQLiteConnection(string.Format(CONNECTION_FORMAT, FileName));
                    tmpConnection.Open();
                    tmpConnection.ChangePassword(_strPassword);
                    tmpConnection.Close();
                }
                try
                {
                    Schema.Clear();
                }
                catch
                {

                }
                OnAfterRecreate?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// If this instance already has a mutex it returns IsOpened without waiting again.
        /// Otherwise it creates or opens the named mutex with full control granted to the World
        /// SID, so processes under other accounts can share it, and waits up to MUTEX_WAIT; a
        /// timeout or other error disposes the handle and returns false.
        /// </summary>
        private bool GetMutex()
        {
            if (mutex != null)
            {
                return IsOpened;
            }

            try
            {
                SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.WorldSid,null);
                MutexSecurity securitySettings = new MutexSecurity();
                MutexAccessRule mutexAccessRule = new MutexAccessRule(
                    identity,
                    MutexRights.FullControl,
                    AccessControlType.Allow);
                securitySettings.AddAccessRule(mutexAccessRule);
                bool createdNew;
                mutex = new Mutex(false, MUTEX_ID, out createdNew, securitySettings);
                if (!mutex.WaitOne(MUTEX_WAIT))
                {
                    mutex.Dispose();
                    mutex = null;
                    return false;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing it; the wait still gives ownership.
                return true;
            }
            catch (Exception)
            {
                mutex?.Dispose();
                mutex = null;
                return false;
            }

            return true;
        }

        private void ReleaseMutex()
        {
            try
            {
                mutex?.ReleaseMutex();
            }
            catch
            {
            }
            // Disposed and cleared in every case, so a later GetMutex creates and waits on a new
            // handle.
            mutex?.Dispose();
            mutex = null;
        }

        /// <summary>
        /// immediately=true skips the mutex; ReadTableStruct uses it for schema reading. A call
        /// while already open returns true without reopening. Example: Open(false) while another
        /// process holds the mutex for more than 5000 ms returns false and IsOpened stays false.
        /// </summary>
        public bool Open(bool immediately)
        {
            if (!immediately)
            {
                if (!GetMutex())
                {
                    return false;
                }
            }
            
            if (!IsOpened)
            {
                if (OpenInternal())
                {
                    IsOpened = true;
                }
                else if (!immediately)
                {
                    // Callers do not Close after a failed open, so the lock is given back here.
                    ReleaseMutex();
                }
            }
            return IsOpened;
        }

        /// <summary>
        /// Recreates the file if it has vanished, opens the connection and starts a transaction
        /// when configured. An SQLiteException whose message contains "not a database" makes it
        /// recreate the file and try the open once more; other SQLite errors end in false.
        /// </summary>
        protected virtual bool OpenInternal()
        {
            if (Connection != null)
            {
                try
                {
                    if (!File.Exists(FileName))
                    {
                        RecreateDBFile(FileName);
                    }
                    Connection.Open();
                    if (_withTransaction)
                    {
                        _transaction = Connection.BeginTransaction();
                    }
                    return true;
                }
                catch (SQLiteException sqlite_exc)
                {
                    if (sqlite_exc != null && sqlite_exc.Message != null && sqlite_exc.Message.Contains("not a database"))
                    {
                        RecreateDBFile(FileName);
                        try
                        {
                            Connection.Open();
                            if (_withTransaction)
                            {
                                _transaction = Connection.BeginTransaction();
                            }
                            return true;
                        }
                        catch
                        {                            
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Releases the mutex even when nothing was open, so a failed or immediate open leaves no
        /// lock behind.
        /// </summary>
        public void Close()
        {
            if (IsOpened)
            {
                CloseInternal();
            }
            IsOpened = false;
            ReleaseMutex();
        }

        /// <summary>
        /// Disposes the shared command, commits and disposes the transaction, then closes the
        /// connection and clears all connection pools. The SQLiteConnection object itself is kept
        /// and reopened by the next Open.
        /// </summary>
        protected virtual void CloseInternal()
        {
            try
            {
                lock (_lockConnection)
                {
                    if (_command != null)
                    {
                        try
                        {
                            _command.Dispose();
                        }
                        catch
                        { }
                    }
                    _command = null;

                    if (_transaction != null)
                    {
                        try
                        {
                            _transaction.Commit();
                            _transaction.Dispose();
                        }
                        catch
                        { }
                    }
                    _transaction = null;

                    if (Connection != null)
                    {
                        Connection.Close();
                        SQLiteConnection.ClearAllPools();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Order: the sending stream, then Close under the lock if open, then the connection and
        /// Schema; the finally block releases the mutex even if an earlier step throws.
        /// </summary>
        public void Dispose()
        {            
            try
            {
                if (fstream != null)
                {
                    try
                    {
                        fstream.Dispose();
                        fstream = null;
                    }
                    catch
                    { }
                }
                lock (_lockConnection)
                {
                    if (IsOpened)
                    {
                        Close();
                    }
                    if (_connection != null)
                    {
                        try
                        {
                            _connection?.Dispose();
                            _connection = null;
                        }
                        catch
                        {

                        }

                        try
                        {                            
                            Schema.Clear();
                        }
                        catch
                        {

                        }
                    }
                } 
            }
            finally
            {
                ReleaseMutex();
            }
        }

        /// <summary>
        /// Disposes any earlier stream, deletes an old copy, then copies FileName to FileName +
        /// "_sending" while holding the mutex, so no other holder writes during the copy, and
        /// returns a stream over the copy. Returns null when the file is absent or the mutex cannot
        /// be taken. Example: data.db is copied to data.db_sending.
        /// </summary>
        public virtual Stream GetStream()
        {
            if (fstream != null)
            {
                try
                {
                    fstream.Dispose();
                    fstream = null;
                }
                catch
                {

                }
            }

            string newName = FileName + "_sending";
            if (File.Exists(newName))
            {
                File.Delete(newName);
            }

            if (File.Exists(FileName))
            {
                bool close = false;
                try
                {
                    // Close runs whenever Open returned true, including when the file was already
                    // open before this call.
                    close = Open(false);
                    if (close)
                    {
                        File.Copy(FileName, newName);
                    }
                    else
                    {
                        return null;
                    }
                }
                finally
                {
                    if (close)
                    {
                        Close();
                    }
                }
            }
            else
            {
                return null;
            }

            fstream = new FileDeleteFileStream(newName, FileMode.Open);
            return fstream;
        }

        /// <summary>
        /// Получение элементов таблицы по значению поля
        /// </summary>
        /// <param name="table">Таблица</param>
        /// <param name="field">Поле</param>
        /// <param name="value">Значение</param>
        /// <returns>Набор элементов, удовлетворяющих условию</returns>
        public IEnumerable<IData> GetByField(StatisticTable table, string field, object value)
        {
            // A table not yet created in the file yields nothing. The query runs on the shared
            // command only when the caller enumerates the result.
            if (!table.Exist)
            {
                yield break;
            }
            SQLiteCommand cmd = GetCommand();
            cmd.Parameters.Clear();
            cmd.CommandText = GetSelectSql(table.Table, field);
            cmd.Parameters.AddWithValue("@param1", value);

            foreach (IData data in ProcessTableRow(cmd, table.Table))
            {
                yield return data;
            }
        }

        /// <summary>
        /// Each row becomes a DictionaryData for the table, with every column name mapped to its
        /// raw value, DBNull.Value included.
        /// </summary>
        protected virtual IEnumerable<IData> ProcessTableRow(SQLiteCommand cmd, string tableName)
        {
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    DictionaryData data = new DictionaryData(tableName);

                    for (int col = 0; col < reader.FieldCount; col++)
                    {
                        string name = reader.GetName(col);
                        data.Fields.Add(name, reader[col]);
                    }

                    yield return data;
                }
            }
        }

        /// <summary>
        /// Создание таблицы в базе данных
        /// </summary>
        /// <param name="table">Таблица</param>
        private bool CreateTableSQL(StatisticTable table)
        {
            if (table.Exist)
            {
                return true;
            }
            
            try
            {                
                StringBuilder sb = new StringBuilder();
                sb.Append("CREATE TABLE IF NOT EXISTS " + QuoteIdentifier(table.Table) + " (");
                int fieldIndx = 0;
                foreach (KeyValuePair<string, StatisticField> field in table.Columns)
                {
                    if (string.IsNullOrEmpty(field.Key))
                    {
                        continue;
                    }
                    // Each column gets its SQLite type from SQLiteTypeHelper, and a key column is
                    // declared PRIMARY KEY.
                    sb.Append(QuoteIdentifier(field.Key) + " " + SQLiteTypeHelper.GetSQLiteType(field.Value.DataType));
                    if (field.Value.IsKey)
                    {
                        sb.Append(" PRIMARY KEY");
                    }

                    fieldIndx++;
                    if (fieldIndx < table.Columns.Count)
                    {
                        sb.Append(", ");
                    }
                }

                sb.Append(");");
                SQLiteCommand cmd = GetCommand();
                cmd.CommandText = sb.ToString();
                ExecuteNonQuery(cmd);

                // Marked as existing only after the statement ran; on failure it returns false and
                // Exist stays unset.
                table.Exist = true;
                return true;
            }
            catch
            {

            }
            return false;
        }

        private string GetSelectSql(string tableName, string field)
        {
            return string.Format("SELECT * from {0} where {1} = @param1", QuoteIdentifier(tableName), QuoteIdentifier(field));
        }

        /// <summary>
        /// Запись объекта в БД
        /// </summary>
        /// <param name="table"></param>
        /// <param name="data"></param>
        /// <param name="exist"></param>
        public void Add(StatisticTable table, IData data, bool? exist)
        {
            IEnumerable<KeyValuePair<string, object>> fields = data.Fields;
            // For a table not yet in the file, the id defines the key column, and only non-null,
            // named fields other than the id become columns and values. A record without an id
            // value, or with no such field, is dropped. Fields whose type maps to TEXT are
            // declared as string.
            if (!table.Exist)
            {
                if (data.Id == null || data.Id.Value == null)
                {
                    return;
                }
                table.AddColumn(data.Id.FieldName, data.Id.Value.GetType(), true);

                Dictionary<string, object> newfields = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> field in data.Fields)
                {
                    if (field.Value == null || string.IsNullOrEmpty(field.Key) || field.Key.ToUpper() == data.Id.FieldName.ToUpper()) { continue; }
                    Type fieldType = field.Value.GetType();
                    if (SQLiteTypeHelper.GetSQLiteType(field.Value.GetType()) == "TEXT")
                    {
                        fieldType = typeof(string);
                    }
                    table.AddColumn(field.Key, fieldType, false);
                    newfields.Add(field.Key, field.Value);
                }
                if (newfields.Count > 0)
                {
                    if (!CreateTableSQL(table))
                    {
                        return;
                    }                    
                }
                else
                {
                    return;
                }
                // From here on only the filtered fields are written, so null fields of the record
                // that creates the table are left out.
                fields = newfields;
            }

            SQLiteCommand cmd = GetCommand();

            // A known existence flag comes from the caller; null makes the code count matching
            // rows. An existing row is overwritten only when Replace is set, otherwise the record
            // is skipped.
            bool existval = false;
            if (exist.HasValue)
            {
                existval = exist.Value;
            }
            else
            {
                existval = IsRecordExist(table, data.Id);
            }
            if (existval && !data.Replace)
            {
                return;
            }

            // Errors while writing are swallowed, so a record that fails is dropped.
            try
            {                
                FillCommand(cmd, data.Id, table, fields, existval);
                ExecuteNonQuery(cmd);
            }
            catch
            {

            }
        }

        protected virtual void ExecuteNonQuery(SQLiteCommand command)
        {
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The scalar is cast to long, which is what SQLite returns for COUNT(*).
        /// </summary>
        protected virtual long ExecuteScalar(SQLiteCommand command)
        {
            return (long)command.ExecuteScalar();
        }

        /// <summary>
        /// Joins the open transaction, if any, so statements run through this command are committed
        /// with it.
        /// </summary>
        protected virtual SQLiteCommand CreateNewCommand()
        {
            SQLiteCommand result = Connection.CreateCommand();
            if (_transaction != null)
            {
                result.Transaction = _transaction;
            }
            return result;
        }

        /// <summary>
        /// An id that is null or the int 0 never matches; any other value is counted in the table.
        /// </summary>
        private bool IsRecordExist(StatisticTable table, IDField id)
        {
            if (!table.Exist || id == null || id.Value == null || (id.Value is int && (int)id.Value == 0))
            {
                return false;
            }

            SQLiteCommand cmd = GetCommand();
            cmd.Parameters.Clear();
            cmd.CommandText = string.Format("SELECT COUNT(*) from {0} where {1} = @param1", QuoteIdentifier(table.Table), QuoteIdentifier(id.FieldName));
            cmd.Parameters.AddWithValue("@param1", id.Value);

            return ExecuteScalar(cmd) > 0;
        }

        private void FillCommand(SQLiteCommand cmd, IDField id, StatisticTable table, IEnumerable<KeyValuePair<string, object>> fields, bool update)
        {
            cmd.Parameters.Clear();
            StringBuilder sb = new StringBuilder();
            string endOfInsertQuery = "";

            if (update)
            {
                sb.Append("UPDATE " + QuoteIdentifier(table.Table) + " SET ");

            }
            else
            {
                sb.Append("INSERT INTO " + QuoteIdentifier(table.Table) + " (");
                endOfInsertQuery = ") VALUES (";
            }

            int indx = 1;
            bool idExist = false;
            foreach (KeyValuePair<string, object> param in fields)
            {
                if (string.IsNullOrEmpty(param.Key))
                {
                    continue;
                }
                object value = param.Value;
                Type resultType;
                if (AddFieldIfAbsent(table, param.Key, value?.GetType(), out resultType))
                {
                    if (update)
                    {
                        if (id != null && param.Key.ToUpper() == id.FieldName.ToUpper())
                        {
                            continue;
                        }
                        if (indx > 1)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(QuoteIdentifier(param.Key) + " = @param" + indx.ToString());
                    }
                    else
                    {
                        // The id column takes its value from the IDField, not from the field; only
                        // when the IDField value is null is the field's own value cast to int.
                        if (id != null && param.Key.ToUpper() == id.FieldName.ToUpper())
                        {
                            idExist = true;
                            value = id.Value;
                            if (id != null && id.Value == null)
                            {
                                value = (int)param.Value;
                            }
                        }
                        if (indx > 1)
                        {
                            sb.Append(", ");
                            endOfInsertQuery += ", ";
                        }
                        sb.Append(QuoteIdentifier(param.Key));
                        endOfInsertQuery += "@param" + indx.ToString();
                    }

                    // Values for string columns are written as their text, and null becomes an
                    // empty string.
                    if (resultType == typeof(string))
                    {
                        value = value?.ToString() ?? "";
                    }

                    cmd.Parameters.AddWithValue("@param" + indx.ToString(), value);
                    indx++;
                }

            }

            if (update)
            {
                sb.Append(" WHERE " + QuoteIdentifier(id.FieldName) + "=@paramId");
                cmd.Parameters.AddWithValue("@paramId", id.Value);

            }
            else
            {
                // When the fields did not contain the id, it is appended as the last value, unless
                // it is null or an int of 0 or less, in which case the insert leaves it out.
                if (!idExist)
                {
                    if (id != null && id.Value != null)
                    {
                        if (!(id.Value is int) || (id.Value is int && (int)id.Value > 0))
                        {
                            if (indx > 1)
                            {
                                sb.Append(", ");
                                endOfInsertQuery += ", ";
                            }
                            sb.Append(QuoteIdentifier(id.FieldName));
                            endOfInsertQuery += "@param" + indx.ToString();
                            cmd.Parameters.AddWithValue("@param" + indx.ToString(), id.Value);
                        }
                    }
                }

                sb.Append(endOfInsertQuery);
                sb.Append(")");
            }
            cmd.CommandText = sb.ToString();
        }

        /// <summary>
        /// A known column reports its recorded type and is accepted. For an unknown column, a null
        /// value (no type) is rejected; otherwise the column is added with ALTER TABLE and
        /// registered in the table, with TEXT-mapped types recorded as string. Returns false if the
        /// ALTER fails.
        /// </summary>
        private bool AddFieldIfAbsent(StatisticTable table, string name, Type fieldType, out Type resultType)
        {
            resultType = fieldType;
            StatisticField field = table.GetColumn(name);
            if (field != null)
            {
                resultType = field.DataType;
                return true;
            }

            if (fieldType == null)
            {
                return false;
            }

            string type = SQLiteTypeHelper.GetSQLiteType(fieldType);
            if (type == "TEXT")
            {
                resultType = typeof(string);
            }
            if (RuntimeAddColumn(table.Table, name, type))
            {
                table.AddColumn(name, resultType, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses its own command because FillCommand calls this while it is still filling the shared
        /// command's parameters; reusing that command would overwrite them.
        /// </summary>
        private bool RuntimeAddColumn(string tableName, string name, string fieldType)
        {
            using (SQLiteCommand cmd = CreateNewCommand())
            {
                cmd.CommandText = string.Format("ALTER TABLE {0} ADD COLUMN {1} {2}", QuoteIdentifier(tableName), QuoteIdentifier(name), fieldType);
                try
                {
                    ExecuteNonQuery(cmd);
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }
    }
}
