/*
 * Wraps one SQLite connection that every constructor opens at once and that lives until
 * Disconnect. All statements run on that connection, and while a transaction from StartTransaction
 * is open each command is enlisted in it. SQL can run as plain text or through statements cached
 * by key: PrepareStatement must run first, then the prepared methods bind a parameter dictionary
 * through AddParametersToCommand before executing. Query results go through FillDatatable, which
 * copies reader values into a typed DataTable. Static helpers build quoted SQL literals, date
 * strings and lenient casts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;
using System.Data.Common;
using System.Globalization;

namespace Core
{
    public class DatabaseManager
    {
        /// <summary>
        /// Kept only for logging and reference; the open connection below is what every command
        /// uses.
        /// </summary>
        private readonly string _dbConnectionString;
        private readonly SqliteConnection _databaseConnection;
        /// <summary>
        /// At most one transaction at a time; null means no transaction is open, and commit or
        /// rollback resets it to null.
        /// </summary>
        private SqliteTransaction _activeTransaction;
        /// <summary>
        /// Cached commands keyed by caller-chosen names; each stays bound to the connection until
        /// ClearPreparedStatements disposes it.
        /// </summary>
        private readonly Dictionary<string, SqliteCommand> _preparedStatements = new Dictionary<string, SqliteCommand>();

        private static readonly log4net.ILog LogWriter = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Opens default.s3db as a relative path, so which file is used depends on how the provider
        /// resolves it against the current directory.
        /// </summary>
        public DatabaseManager()
        {
            _dbConnectionString = "URI=file:default.s3db";
            _databaseConnection = new SqliteConnection(_dbConnectionString);
            _databaseConnection.Open();
        }

        /// <summary>
        /// Only closes when the connection is not already closed, so calling it twice is harmless;
        /// cached prepared commands stay in the dictionary.
        /// </summary>
        public void Disconnect()
        {
            if (_databaseConnection != null && _databaseConnection.State != ConnectionState.Closed)
            {
                _databaseConnection.Close();
            }
        }

        public DatabaseManager(string inputFile)
        {
            try
            {
                // The folder goes in through |DataDirectory|, as the connection string parser turns every ',' into ';'.
                AppDomain.CurrentDomain.SetData("DataDirectory", System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(inputFile)));
                // For an input of C:\data\app.s3db the folder C:\data goes into DataDirectory and
                // the string becomes "Data
                // Source=|DataDirectory|app.s3db,Version=3,BusyTimeout=100".
                _dbConnectionString = string.Format("Data Source=|DataDirectory|{0},Version=3,BusyTimeout=100", System.IO.Path.GetFileName(inputFile));
                LogWriter.Debug("Connecting to database [" + _dbConnectionString + "]");
                _databaseConnection = new SqliteConnection(_dbConnectionString);
                _databaseConnection.Open();
            }
            catch (Exception Ex)
            {
                LogWriter.Error("Failed creating database connection [" + Ex.Message + "]");
                // Logs the message and rethrows, so a failed open never yields a half-built
                // instance.
                throw;
            }
        }

        /// <summary>
        /// Joins the options into a connection string in dictionary enumeration order; values are
        /// inserted verbatim without quoting.
        /// </summary>
        public DatabaseManager(Dictionary<string, string> connectionOpts)
        {
            var builder = "";

            foreach (var kvp in connectionOpts)
            {
                builder += string.Format("{0}={1}, ", kvp.Key, kvp.Value);
            }

            // Example: {"Data Source":"a.db","Version":"3"} builds "Data Source=a.db, Version=3,
            // ", Trim drops the trailing space and TrimEnd the comma, leaving "Data Source=a.db,
            // Version=3". An empty dictionary leaves an empty string.
            builder = builder.Trim().TrimEnd(',');

            _dbConnectionString = builder;
            _databaseConnection = new SqliteConnection(_dbConnectionString);
            _databaseConnection.Open();
        }

        /// <summary>
        /// Returns false and logs instead of throwing when a transaction is already open, so
        /// callers must check the result.
        /// </summary>
        public bool StartTransaction()
        {
            if (_activeTransaction == null)
            {
                if (_databaseConnection != null)
                {
                    LogWriter.Info("Started Transaction");
                    _activeTransaction = _databaseConnection.BeginTransaction();
                    return true;
                }

                LogWriter.Error("No database connection set, cannot start transaction");
                return false;
            }

            LogWriter.Error("Cannot start a transaction when one is already active, commit existing transactions first");
            return false;
        }

        /// <summary>
        /// On a failed commit it calls RollbackTransaction, which also clears _activeTransaction,
        /// so after a false result a new transaction can be started.
        /// </summary>
        public bool CommitTransaction()
        {
            if (_activeTransaction != null)
            {
                if (_databaseConnection != null)
                {
                    LogWriter.Info("Committed Transaction");
                    try
                    {
                        _activeTransaction.Commit();
                    }
                    catch (Exception exception)
                    {
                        LogWriter.Error("Failed committing transaction: " + APICommon.Common.ErrorHandler.ExtractExceptionInfo(exception));
                        RollbackTransaction();
                        return false;
                    }
                    _activeTransaction = null;
                    return true;
                }

                LogWriter.Error("No database connection set, cannot commit transaction");
                return false;
            }

            LogWriter.Error("No active transaction to commit");
            return false;
        }

        /// <summary>
        /// Resets _activeTransaction after rolling back; returns false when no transaction is open.
        /// </summary>
        public bool RollbackTransaction()
        {
            if (_activeTransaction != null)
            {
                if (_databaseConnection != null)
                {
                    LogWriter.Info("Rolled back Transaction");
                    _activeTransaction.Rollback();
                    _activeTransaction = null;
                    return true;
                }

                LogWriter.Error("No database connection set, cannot rollback transaction");
                return false;
            }

            LogWriter.Error("No active transaction to rollback");
            return false;
        }

        /// <summary>
        /// Runs raw SQL text and returns all rows as a new DataTable; exceptions are logged and
        /// rethrown.
        /// </summary>
        public DataTable GetDataTable(string sql)
        {
            LogWriter.Info("GetDataTable[" + sql + "]");
            var toReturn = new DataTable();

            // The placeholder keeps the variable non-null, so the finally block can dispose it
            // even when building the real command throws.
            var command = new SqliteCommand();

            try
            {
                command = new SqliteCommand(sql, _databaseConnection);

                // Enlists the command in the open transaction so its reads see uncommitted changes
                // made earlier in the same transaction.
                if (_activeTransaction != null)
                {
                    command.Transaction = _activeTransaction;
                }

                FillDatatable(command, toReturn);
            }
            catch (Exception exception)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(exception));
                throw;
            }
            finally
            {
                command.Dispose();
            }

            LogWriter.Info("Rows Returned[" + toReturn.Rows.Count + "]");
            return toReturn;
        }

        /// <summary>
        /// The key must have been registered by PrepareStatement; otherwise the log line's
        /// dictionary lookup already throws KeyNotFoundException. Parameter names are given without
        /// the "@" prefix.
        /// </summary>
        public DataTable GetDataTableViaPrepared(string key, Dictionary<string, object> parameters)
        {
            LogWriter.Info("GetDataTableViaPrepared[" + key + "][" + _preparedStatements[key].CommandText + "]");
            var toReturn = new DataTable();

            foreach (string parameter in parameters.Keys)
            {
                LogWriter.Debug("\t Key[" + parameter + "] Value[" + parameters[parameter] + "]");
            }

            // Replaces whatever parameters the previous call left on the shared cached command.
            AddParametersToCommand(key, parameters);

            try
            {
                if (_activeTransaction != null)
                {
                    _preparedStatements[key].Transaction = _activeTransaction;
                }
                
                FillDatatable(_preparedStatements[key], toReturn);
            }
            catch (Exception exception)
            {
                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(exception));
                throw;
            }
            LogWriter.Info("Rows Returned[" + toReturn.Rows.Count + "]");
            return toReturn;
        }

        /// <summary>
        /// Adds one column per result field with the reader's reported type, then copies rows;
        /// columns already in dt or duplicate names in the result make Columns.Add throw
        /// DuplicateNameException.
        /// </summary>
        private static void FillDatatable(SqliteCommand command, DataTable dt)
        {
            var dr = command.ExecuteReader();
            try
            {
                // Field count is read once and reused for every row.
                var fields = dr.FieldCount;
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    DataColumn dc = new DataColumn()
                                        {
                                            DataType = dr.GetFieldType(i),
                                            ColumnName = dr.GetName(i)
                                        };

                    dt.Columns.Add(dc);
                }

                while (dr.Read())
                {
                    var newRow = dt.NewRow();
                    for (int i = 0; i < fields; i++)
                    {
                        // SQL NULL cells are left unset, so they keep the DataRow default of
                        // DBNull.
                        if (!dr.IsDBNull(i))
                        {
                            try
                            {
                                if (dr.GetFieldType(i) == typeof(string))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetString(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(short))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetInt16(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(int))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetInt32(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(long))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetInt64(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(bool))
                                {
                                    // Boolean columns go through SafeCastToBoolean, which accepts
                                    // stored bool, long or text values; for example a stored long
                                    // 1 becomes true and 0 becomes false.
                                    newRow[dt.Columns[i].ColumnName] = SafeCastToBoolean(dr.GetValue(i));
                                }
                                else if (dr.GetFieldType(i) == typeof(byte))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetByte(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(char))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetChar(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(DateTime))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetDateTime(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(decimal))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetDecimal(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(double))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetDouble(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(float))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetFloat(i);
                                }
                                else if (dr.GetFieldType(i) == typeof(Guid))
                                {
                                    newRow[dt.Columns[i].ColumnName] = dr.GetGuid(i);
                                }
                                else
                                {
                                    // Any other type, such as byte arrays, is stored as the
                                    // reader's boxed value.
                                    newRow[dt.Columns[i].ColumnName] = dr.GetValue(i);
                                }
                            }
                            catch (Exception exception)
                            {
                                LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(exception));
                                throw;
                            }
                        }
                    }
                    dt.Rows.Add(newRow);
                }
                dt.EndLoadData();
            }
            finally
            {
                // Runs even when a conversion throws, so the reader never stays open on the
                // connection.
                dr.Close();
                dr.Dispose();
            }
        }

        /// <summary>
        /// Returns the affected-row count reported by SQLite; exceptions propagate to the caller.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            LogWriter.Info("ExecuteNonQuery[" + sql + "]");
            using (var command = new SqliteCommand(sql, _databaseConnection))
            {
                if (_activeTransaction != null)
                {
                    command.Transaction = _activeTransaction;
                }
                int rowsaffected = command.ExecuteNonQuery();
                LogWriter.Info("Rows effected[" + rowsaffected + "]");
                return rowsaffected;
            }
        }

        /// <summary>
        /// Binds the parameters to the cached statement and executes it within the open
        /// transaction, if any; an unknown key throws KeyNotFoundException at the first lookup.
        /// </summary>
        public int ExecutePreparedNonQuery(string key, Dictionary<string, object> parameters)
        {
            LogWriter.Info("ExecutePreparedNonQuery[" + key + "][" + _preparedStatements[key].CommandText + "]");

            foreach (string parameter in parameters.Keys)
            {
                LogWriter.Debug("\t Key[" + parameter + "] Value[" + parameters[parameter] + "]");
            }

            AddParametersToCommand(key, parameters);
            if (_activeTransaction != null)
            {
                _preparedStatements[key].Transaction = _activeTransaction;
            }
            int rowsaffected = 0;

            if (_preparedStatements.ContainsKey(key))
            {
                rowsaffected = _preparedStatements[key].ExecuteNonQuery();
            }

            LogWriter.Info("Rows affected[" + rowsaffected + "]");
            return rowsaffected;
        }

        /// <summary>
        /// Returns the first column of the first row as text. Both no rows (null) and an SQL NULL
        /// value (DBNull, whose ToString is empty) come back as "", so "select max(id) from t" on
        /// an empty table yields "".
        /// </summary>
        public string ExecuteScalar(string sql)
        {
            LogWriter.Info("ExecuteScalar[" + sql + "]");
            object value;
            using (var command = new SqliteCommand(sql, _databaseConnection))
            {
                if (_activeTransaction != null)
                {
                    command.Transaction = _activeTransaction;
                }
                command.CommandText = sql;
                value = command.ExecuteScalar();
            }
            if (value != null)
            {
                LogWriter.Info("Result [" + value + "]");
                return value.ToString();
            }

            LogWriter.Info("Result [NULL]");
            return "";
        }
        /// <summary>
        /// Same result rules as ExecuteScalar, but runs the cached statement with freshly bound
        /// parameters.
        /// </summary>
        public string ExecutePreparedScalar(string key, Dictionary<string, object> parameters)
        {
            LogWriter.Info("ExecutePreparedScalar[" + key + "][" + _preparedStatements[key].CommandText + "]");

            foreach (string parameter in parameters.Keys)
            {
                LogWriter.Debug("\t Key[" + parameter + "] Value[" + parameters[parameter] + "]");
            }

            AddParametersToCommand(key, parameters); 
            if (_activeTransaction != null)
            {
                _preparedStatements[key].Transaction = _activeTransaction;
            }

            var value = _preparedStatements[key].ExecuteScalar();

            if (value != null)
            {
                LogWriter.Info("Result [" + value + "]");
                return value.ToString();
            }

            LogWriter.Info("Result [NULL]");
            return "";
        }

        /// <summary>
        /// The command is created and prepared before taking the lock; when the key already exists
        /// the new command is disposed and the first registration is kept, so re-preparing a key
        /// never replaces its SQL.
        /// </summary>
        public void PrepareStatement(string key, string sql)
        {
            var command = new SqliteCommand(sql, _databaseConnection);
            command.Prepare();
            lock (_preparedStatements)
            {
                if (!_preparedStatements.ContainsKey(key))
                {
                    try
                    {
                        _preparedStatements.Add(key, command);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Exception has occurred within PrepareStatement([" + key + "][" + sql + "]) at _preparedStatements.Add"));
                    }
                    try
                    {
                        LogWriter.Info("Prepared Statement[" + key + "][" + sql + "]");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(APICommon.Common.ErrorHandler.ExtractExceptionInfo(ex, "Exception has occurred within PrepareStatement([" + key + "][" + sql + "]) at LogWriter.Info"));
                    }
                }
                else
                {
                    LogWriter.Warn("Prepared statement [" + key + "][" + sql + "] already exists");
                    command.Dispose();
                }
            }
        }

        /// <summary>
        /// Behaves like GetDataTableViaPrepared without logging the parameters; a missing key
        /// throws inside the try and is logged by message before rethrow.
        /// </summary>
        public DataTable GetPreparedDataTable(string key, Dictionary<string, object> parameters)
        {
            LogWriter.Info("GetPreparedDataTable[" + key + "]");
            var toReturn = new DataTable();
            try
            {
                AddParametersToCommand(key, parameters);
                if (_activeTransaction != null)
                {
                    _preparedStatements[key].Transaction = _activeTransaction;
                }

                FillDatatable(_preparedStatements[key], toReturn);   
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception raised [" + ex.Message + "]");
                throw;
            }

            LogWriter.Info("Rows Returned[" + toReturn.Rows.Count + "]");
            return toReturn;
        }

        /// <summary>
        /// Disposes and removes each listed statement; unknown keys only log a warning, so the rest
        /// of the list is still processed.
        /// </summary>
        public void ClearPreparedStatements(string[] statementKeysToClear)
        {
            foreach (var key in statementKeysToClear)
            {
                lock (_preparedStatements)
                {
                    if (_preparedStatements.ContainsKey(key))
                    {
                        _preparedStatements[key].Dispose();
                        _preparedStatements.Remove(key);
                        LogWriter.Info("Cleared prepared statement [" + key + "]");
                    }
                    else
                    {
                        LogWriter.Warn("Cannot clear prepared statement [" + key + "] as it doesn't exist");
                    }
                }
            }
        }

        private void AddParametersToCommand(string key, Dictionary<string, object> parameters)
        {
            _preparedStatements[key].Parameters.Clear();
            foreach (var keyValue in parameters)
            {
                _preparedStatements[key].Parameters.AddWithValue("@" + keyValue.Key, keyValue.Value);
            }
        }

        /// <summary>
        /// Table name and condition are inserted verbatim, so Delete("users", "id=3") runs "delete
        /// from users where id=3;"; any failure returns false instead of throwing.
        /// </summary>
        public bool Delete(string tableName, string where)
        {
            LogWriter.Info("Delete[" + tableName + "][" + where + "]");
            bool toReturn = true;

            try
            {
                ExecuteNonQuery(string.Format("delete from {0} where {1};", tableName, where));
            }
            catch (Exception ex)
            {
                LogWriter.Error(ex.Message);
                toReturn = false;
            }

            LogWriter.Info("Result [" + toReturn + "]");
            return toReturn;
        }
        /// <summary>
        /// Lists every table from sqlite_master and empties each; returns false if the listing
        /// fails or any single table fails.
        /// </summary>
        public bool ClearDb()
        {
            LogWriter.Info("ClearDB");
            try
            {
                DataTable tables = GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;");
                var cleared = true;
                foreach (DataRow table in tables.Rows)
                {
                    // ClearTable is called before the && so a failed table does not short-circuit
                    // clearing of the remaining tables.
                    cleared = ClearTable(table["NAME"].ToString()) && cleared;
                }
                return cleared;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes all rows but keeps the table; errors are swallowed and reported only as false.
        /// </summary>
        public bool ClearTable(string table)
        {
            LogWriter.Info("ClearTable[" + table + "]");
            try
            {
                ExecuteNonQuery(string.Format("delete from {0};", table));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Quotes and escapes each element for an SQL IN list: {"a", "O'Brien"} gives
        /// "'a','O''Brien'"; an empty array gives "" and a null element throws from
        /// EscapeStringForDb.
        /// </summary>
        public static string BuildStringListForDb(string[] stringList)
        {
            string toReturn = "";
            for (int x=0;x<stringList.Length;x++)
            {

                if (x > 0)
                {
                    toReturn += ",";
                }
                toReturn += "'" + EscapeStringForDb(stringList[x]) + "'";
            }
            return toReturn;
        }

        /// <summary>
        /// Uses each enum value's ToString, normally its member name, as the quoted string.
        /// </summary>
        public static string BuildStringListForDb(List<Enum> list)
        {
            return BuildStringListForDb(list.Select(s => s.ToString()).ToArray());
        }

        /// <summary>
        /// Doubles each single quote, the SQL way of writing a quote inside a quoted literal.
        /// </summary>
        public static string EscapeStringForDb(string stringToEscape)
        {
            stringToEscape = stringToEscape.Replace("'", "''");
            return stringToEscape;
        }

        public static string DateTimeToStringForDB(DateTime dateTimeToConvert)
        {
            // Quoted separators keep "-" and ":" literal whatever the current culture, giving a
            // sortable yyyy-MM-dd HH:mm:ss text; fractional seconds are dropped and the DateTime
            // is not converted between time zones.
            return dateTimeToConvert.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
        }

        /// <summary>
        /// Prefers the gap just below the lowest value whose predecessor is free, then max+1, then
        /// 0. With ids {3,4,7} the first query picks 3 (2 is free) and returns 2; with {1,2,3} it
        /// returns 0; an empty table makes both queries yield "" and the method returns 0.
        /// </summary>
        public int GetNextId(string table, string column)
        {
            //Look for a free index just below an existing positive one
            string result = ExecuteScalar("select min(" + column + ")-1 from " + table + " where (" + column + "-1) not in (select " + column + " from " + table + ") and " + column + " > 0;");
            // ExecuteScalar turns NULL into "", so an empty result falls through to the next
            // query; a non-integer result makes int.Parse throw FormatException.
            if (result != null && !result.Equals(""))
            {
                return int.Parse(result, CultureInfo.InvariantCulture);
            }

            //Look for the next free positive index
            result = ExecuteScalar("select max(" + column + ")+1 from " + table + ";");
            if (result != null && !result.Equals(""))
            {
                return int.Parse(result, CultureInfo.InvariantCulture);
            }

            return 0;
        }

        /// <summary>
        /// Null and DBNull give null; any other non-string value throws InvalidCastException.
        /// </summary>
        public static string SafeCastToString(object objectToCast)
        {
            if (objectToCast != null && !(objectToCast is System.DBNull))
            {
                return (string)objectToCast;
            }
            return null;
        }

        /// <summary>
        /// Null, DBNull and unhandled types such as int or double all yield false.
        /// </summary>
        public static bool SafeCastToBoolean(object objectToCast)
        {
            if (objectToCast != null && !(objectToCast is System.DBNull))
            {
                var castAsString = objectToCast.ToString();
                if (objectToCast is bool)
                {
                    return (bool)objectToCast;
                }
                // Integer-stored flags count as true only when positive, so -1 gives false.
                if (objectToCast is long)
                {
                    return ((long)objectToCast > 0);
                }
                // bool.Parse accepts only "true" or "false" in any case, with surrounding spaces;
                // other text throws FormatException.
                if (objectToCast is string)
                {
                    return bool.Parse(castAsString);
                }
            }
            return false;
        }
    }
}
