/*
 * Maps classes whose properties carry ColumnAttribute to tables named after the class, building
 * SQL by reflection for SQL Server, MySQL and SQLite, which it tells apart by substrings of
 * provider and type names. Calls without a DbConnection use the primary database set by Configure
 * and open a fresh connection per call through CreateConnection inside ExecuteNoLock or
 * ExecuteLock, the latter serialising SQLite work; DbConnection overloads use the caller's
 * connection instead. CreateCommand binds values by position as @value1..@valueN. CheckTables
 * drives schema upkeep: CheckTable per entity generates DDL with CreateTable, runs IDALCheck hooks
 * and can copy rows into a second database.
 */
using BrileDex.Core;
using BrileDex.Core.Resources;
using BrileDex.Core.Task;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Static members only. The primary connection settings, the version counters, the count cache
    /// and the locks live in static fields, so every caller in the process shares them.
    /// </summary>
    public static class DAL
    {
        /// <summary>
        /// One cache slot per table name, used by Count&lt;T&gt;. The date field is the moment the
        /// cached qtd expires, not the moment it was read.
        /// </summary>
        private class Count1Cache
        {
            public string name = null;
            public DateTime date;
            public int qtd = 0;
        }

        /// <summary>
        /// Versão atual esperada do banco de dados 
        /// </summary>
        public const int VersaoAtual = 174;

        /// <summary>
        /// Versão atual do banco de dados 
        /// </summary>
        private static int VersaoBanco = 174;

        /// <summary>
        /// Executa comandos padrão para servidores limpos?
        /// </summary>
        public static bool CreateDefaults = true;

        /// <summary>
        /// Sempre executa validações de versão?
        /// </summary>
        public static bool CheckAll = false;

        /// <summary>
        /// Held for the whole body of the logging Save overload, so saves in this process run one
        /// at a time. Monitor locks are re-entrant, so the nested Devices and AlarmLogs saves made
        /// from inside Save on the same thread do not deadlock.
        /// </summary>
        private static readonly object saveLock = new object();

        /// <summary>
        /// Acesso ao último erro
        /// </summary>
        public static Exception lastError;

        /// <summary>
        /// Entries are found by linear search on the table name and are never removed here. The
        /// list therefore holds one slot for each distinct T passed to Count&lt;T&gt; with caching.
        /// </summary>
        private static List<Count1Cache> cacheQTD = new List<Count1Cache>();

        /// <summary>
        /// Executa SELECT com DbConnection pasado
        /// </summary>
        /// <param name="dbc">Conexão</param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        /// <returns></returns>
        public static DataTable Select(this DbConnection dbc, string cSQL, params object[] values)
        {
            // The DataSet is created outside the lambda so the filled table can be returned after
            // Execute finishes.
            DataSet ds = new DataSet();
            dbc.Execute((DbConnection cn, DbProviderFactory fc) =>
            {
                // DbDataAdapter.Fill opens the connection if it is closed and closes it again
                // afterwards. This overload therefore also works with an unopened connection,
                // unlike ExecuteNonQuery on a DbConnection.
                DbDataAdapter da = fc.CreateDataAdapter();
                // Uses a fixed 30-second timeout. Values are bound as @value1..@valueN by
                // CreateCommand.
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    da.SelectCommand = cmd;

                    da.Fill(ds);
                }
            });
            // Only the first result set is returned. A statement that yields no result set leaves
            // Tables empty, and the indexer throws.
            return ds.Tables[0];
        }

        /// <summary>
        /// Executa algum código com o provedor do DbConnection
        /// </summary>
        /// <param name="dbc"></param>
        /// <param name="action"></param>
        private static void Execute(this DbConnection dbc, Action<System.Data.Common.DbConnection, System.Data.Common.DbProviderFactory> action)
        {
            // The factory is resolved from the connection instance itself, so the action creates
            // commands and parameters of the connection's own provider, whatever the primary
            // provider is.
            DbProviderFactory dbf = DbProviderFactories.GetFactory(dbc);

            // The action runs synchronously on the caller's connection. Nothing here opens, closes
            // or disposes it.
            action(dbc, dbf);
        }

        /// <summary>
        /// Retorna o nome do provecedor de DB
        /// </summary>
        /// <returns></returns>
        public static string GetFactory(this DbConnection dbc)
        {
            // ToString on a factory returns its type's full name, for example
            // System.Data.SqlClient.SqlClientFactory. Save tests this text with
            // Contains(".SqlClient"), Contains(".MySqlClient") and Contains(".SQLite") to choose
            // provider-specific SQL.
            DbProviderFactory dbf = DbProviderFactories.GetFactory(dbc);

            return dbf.ToString();
        }

        /// <summary>
        /// Same lookup as GetFactory, but returns the factory object itself, for callers that need
        /// to create commands or parameters matching this connection.
        /// </summary>
        public static DbProviderFactory UseFactory(this DbConnection dbc)
        {
            DbProviderFactory dbf = DbProviderFactories.GetFactory(dbc);

            return dbf;
        }

        /// <summary>
        /// Salva registro, ignora Connection e Transction
        /// </summary>
        /// <param name="dbc">Conexão DB</param>
        /// <param name="obj">Objeto a ser salvo ou alterado dados</param>
        /// <param name="setIdentity">true: Gâmbiarra para SQL Server (não recomendado usar fora de CheckTables()) </param>
        /// <returns></returns>
        public static long Save<T>(DbConnection dbc, T obj, bool setIdentity = false)
        {
            // Without a connection, the call is routed to the primary-connection Save with
            // idOperator 0. No change log is written in that case, and setIdentity is ignored.
            if (dbc == null)
                return Save<T>(obj, 0, false);

            // The table name comes from the runtime type of obj, not from T. A subclass instance
            // therefore saves into a table named after the subclass.
            Type tp = obj.GetType();
            // nID encodes the operation. A value of 0 inserts and reads the generated key back, a
            // positive value updates that row, and a negative value inserts a row whose key is the
            // positive value. CheckTable uses the negative form to copy rows with their original
            // ids.
            long nID = 0;
            string cTable = tp .Name;
            string cPK = null;
            bool SetID = false;

            string cProvider = GetFactory(dbc);
            {
                Execute(dbc, (DbConnection cn, DbProviderFactory fc) =>
                {
                    string cTypes = "";
                    string cTypeValue = "";
                    object oValue;
                    using (DbCommand cmd = fc.CreateCommand())
                    {
                        cmd.Connection = cn;

                        foreach (PropertyInfo pi in tp.GetProperties())
                        {
                            ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                            if (ca != null)
                            {
                                oValue = pi.GetValue(obj);
                                // nID gets its value when the key property is reached. Columns
                                // enumerated before the key are therefore shaped as insert
                                // columns, and the shape of every later column depends on the key
                                // having been seen first.
                                if (ca.IsPrimaryKey)
                                {
                                    cPK = pi.Name;
                                    if (oValue != null)
                                        nID = (long)oValue;

                                    // A negative key is the only case in which the key column is
                                    // written. Its value is flipped to positive and falls through
                                    // to the insert branch below. Example: an id of -42 adds
                                    // column id with parameter value 42.
                                    if (nID < 0)
                                    {
                                        oValue = -nID;
                                    }
                                    else
                                        continue;
                                }
                                // In the insert branch, null properties are left out of the column
                                // list so the database default applies. In the update branch,
                                // every column goes into SET as name=@name, with null sent as
                                // DBNull.
                                if (nID <= 0)
                                {
                                    if (oValue == null)
                                        continue;

                                    cTypes += ColumnAttribute.GetFieldName(pi.Name, cProvider) + ",";
                                    cTypeValue += "@" + pi.Name + ",";
                                }
                                else
                                {
                                    cTypes += ColumnAttribute.GetFieldName(pi.Name, cProvider) + "=@" + pi.Name + ",";
                                }
                                
                                // Parameters are named after the property (for example @idUser) to
                                // match the placeholders built above. This differs from the
                                // positional @valueN scheme of CreateCommand.
                                DbParameter p_Value = fc.CreateParameter();
                                p_Value.ParameterName = "@" + pi.Name;
                                p_Value.Value = oValue == null ? DBNull.Value : oValue;
                                cmd.Parameters.Add(p_Value);
                            }
                        }

                        // If no column qualified, nothing is executed; this happens, for instance,
                        // for an existing row whose type has only a key column. The key read-back
                        // below can still run.
                        if (cTypes.Length > 0)
                        {
                            string cSQL = "";
                            // IDENTITY_INSERT is switched on and off around the statement in one
                            // batch, so SQL Server accepts the explicit key written by a
                            // negative-id insert. Without setIdentity, an identity column rejects
                            // explicit values.
                            if (setIdentity && cProvider.Contains(".SqlClient"))
                            {
                                cSQL += "SET IDENTITY_INSERT dbo." + cTable + " ON \r\n";
                            }
                            if (nID <= 0)
                            {
                                cSQL += "INSERT INTO " + cTable + "(" + cTypes.Substring(0, cTypes.Length - 1)
                                + ") VALUES (" + cTypeValue.Substring(0, cTypeValue.Length - 1) + ")";
                            } 
                            else
                            {
                                // The key value is written into the WHERE clause as a numeric
                                // literal, not as a parameter.
                                cSQL += "UPDATE " + cTable + " SET " + cTypes.Substring(0, cTypes.Length - 1) + " WHERE " +  cPK + "=" + nID.ToString();
                            }
                            if (setIdentity && cProvider.Contains(".SqlClient"))
                            {
                                cSQL += "\r\n SET IDENTITY_INSERT dbo." + cTable + " OFF ";
                            }

                            cmd.CommandText = cSQL;
                            // Exactly one affected row is required. An UPDATE whose key matches no
                            // row returns 0 and raises EX5.
                            if (cmd.ExecuteNonQuery() != 1)
                            {
                                throw new Exception("[EX5] Erro ao salvar o registro");
                            }
                        }
                        // Only a plain insert (nID of 0) with a key property reads the generated
                        // key back. It uses the provider-specific mechanism on the same command
                        // and connection, so it sees this insert.
                        if (nID == 0 && cPK != null)
                        {
                            if (cProvider.Contains(".SqlClient"))
                            {
                                // @@IDENTITY returns the last identity value created on this
                                // connection, which is the row just inserted.
                                cmd.CommandText = "SELECT @@IDENTITY";
                                nID = Util.GetLong(cmd.ExecuteScalar(), 0);
                            }
                            else if (cProvider.Contains(".MySqlClient"))
                            {
                                // MySQL keeps the generated id on the command object. It is read
                                // by reflection as LastInsertedId and unboxed as long.
                                PropertyInfo pi = cmd.GetType().GetProperty("LastInsertedId");
                                if (pi != null)
                                {
                                    nID = (long)pi.GetValue(cmd);
                                }
                                else 
                                    throw new Exception("[EX2] 'LastInsertedId' não identificado na conexão");

                            } 
                            else if (cProvider.Contains(".SQLite"))
                            {
                                // SQLite exposes the last rowid on the connection object, read
                                // here by reflection as LastInsertRowId.
                                PropertyInfo pi = cn.GetType().GetProperty("LastInsertRowId");
                                if (pi != null)
                                {
                                    nID = (long)pi.GetValue(cn);
                                }
                                else
                                    throw new Exception("[EX3] 'LastInsertRowId' não identificado na conexão");

                            }
                            else
                                throw new Exception("[EX4] Provider não suportado");

                            SetID = true;
                        }

                    }
                });
                // Outside the lambda, a negative nID is turned back into the real key. The caller
                // thus receives a positive id, and the object is updated with it.
                if (nID < 0)
                {
                    nID *= -1;
                    SetID = true;
                }

                // The key is written back to the object after inserts. Key properties of type long
                // or int, nullable or not, are supported; any other type throws EX1.
                if (SetID && nID > 0)
                {
                    PropertyInfo pi = tp.GetProperty(cPK);
                    if (pi.PropertyType == typeof(long) || pi.PropertyType == typeof(long?))
                    {
                        pi.SetValue(obj, nID);
                    }
                    else if (pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?))
                    {
                        pi.SetValue(obj, (int)nID);
                    }
                    else
                        throw new Exception("[EX1] Tipo de ID invalido");
                }
                
            }
            // Returns the positive key that was used or generated. It stays 0 when the type has no
            // key property.
            return nID;
        }

        /// <summary>
        /// Deleta um registro da tabela <T>
        /// </summary>
        /// <param name="id">ID do registro a ser deletado</param>
        /// <returns><c>true</c> registro deletado, <c>false</c> ocorreu um erro</returns>
        public static bool Delete<T>(this DbConnection dbc, long id) where T : new()
        {
            // Builds the DELETE from the first property marked as primary key. The loop stops at
            // the first ColumnAttribute property after the key, so only one key column is ever
            // used.
            Type tp = typeof(T);
            string cSQL = null;
            T cc = new T();

            foreach (PropertyInfo pi in tp.GetProperties())
            {
                ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                if (ca != null)
                {
                    if (ca.IsPrimaryKey)
                    {
                        // The id is inlined as a number. Table and column names come from the type
                        // and property names.
                        cSQL = "DELETE FROM " + tp.Name + " WHERE " + pi.Name + "=" + id.ToString();
                    }
                    else if (cSQL != null)
                        break;
                }
            }

            // Returns false when T has no key property. Otherwise it returns true only when
            // exactly one row was removed.
            return cSQL == null ? false : Util.GetInt(dbc.ExecuteNonQuery(cSQL), 0) == 1;
        }

        public static void AddTable<T>(DbConnection db = null)
        {
            CreateTable<T>(db);
        }
        /// <summary>
        /// Removes fieldname from tablename in a way that can be repeated. On SQL Server and MySQL,
        /// the column is dropped only while information_schema still lists it. On SQLite, the whole
        /// table is rebuilt from T, so the column disappears only because T no longer declares it.
        /// </summary>
        public static bool DropColumn<T>(string tablename, string fieldname, DbConnection db = null)
        {
            string cSQL = "";
            bool result = false;
            try
            {
                if(IsMsSql || IsMySql)
                {
                    cSQL = "SELECT count(1) from information_schema.COLUMNS where TABLE_NAME = @value1 and COLUMN_NAME = @value2";
                    // The count comes back as an integer of a provider-dependent type.
                    // Util.GetLong normalises it and defaults to 0.
                    long qtdColumn = Util.GetLong(DAL.ExecuteScalar(db, cSQL, tablename, fieldname), 0);
                    if(qtdColumn > 0)
                    {
                        cSQL = "alter table " + tablename + " drop column " + fieldname;
                        ExecuteNonQuery2(db, cSQL);
                    }
                }

                if (IsSQLite)
                {
                    RecreateTable<T>(db);
                    
                }


                return true;
            }
            catch (Exception ex)
            {
                // The table name and the failing statement text are logged before the exception is
                // passed on, so callers still see the failure.
                LogFile.Error(ex, tablename + "|" + cSQL);
                throw ex;
            }
        }
        /// <summary>
        /// Turns a nullable column into NOT NULL. Existing NULLs are first replaced with
        /// newValueIfNullIsFound, because the ALTER fails while any NULL remains. That value is
        /// pasted into the SQL as-is, so a text value must arrive already quoted, e.g. "'x'".
        /// </summary>
        public static bool ChangeNullToNotNull<T>(string tablename, string fieldname, string fieldtypedesc, string newValueIfNullIsFound, DbConnection db = null)
        {
            string cSQL = "";
            bool result = false;
            try
            {
                if (IsMsSql)
                {
                    cSQL = "update " + tablename + " set " + fieldname + " = " + newValueIfNullIsFound + " where " + fieldname + " is null";
                    ExecuteNonQuery2(db, cSQL);
                    // SQL Server syntax is ALTER COLUMN name type NOT NULL. fieldtypedesc must
                    // restate the full type, for example "INT".
                    cSQL = "alter table " + tablename + " alter column " + fieldname + " " + fieldtypedesc + " NOT NULL";

                    ExecuteNonQuery2(db, cSQL);
                }
                if (IsMySql)
                {
                    cSQL = "update " + tablename + " set " + fieldname + " = " + newValueIfNullIsFound + " where " + fieldname + " is null";
                    ExecuteNonQuery2(db, cSQL);
                    // MySQL uses MODIFY with the full column definition. Parts of the old
                    // definition that fieldtypedesc does not restate are not kept.
                    cSQL = "alter table " + tablename + " modify " + fieldname + " " + fieldtypedesc + " NOT NULL";
                    ExecuteNonQuery2(db, cSQL);
                }
                if (IsSQLite)
                {
                    // SQLite has no ALTER COLUMN, so the table is rebuilt from T. T's
                    // ColumnAttribute is what must declare the column as not null there.
                    RecreateTable<T>(db);
                    
                }

                return true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, tablename + "|" + cSQL);
                throw ex;
            }
        }

        /// <summary>
        /// Rebuilds table T in place. It renames the old table to &lt;name&gt;_TEMP, creates T
        /// afresh from its ColumnAttribute properties, copies the rows column by column, and then
        /// drops the temporary table. Each step runs as a separate statement on db or on the
        /// primary connection.
        /// </summary>
        public static bool RecreateTable<T>(DbConnection db = null)
        {
            try
            {
                Type tp = typeof(T);
                string cColumns = "";
                // The copy list holds every ColumnAttribute property. Each of those columns must
                // therefore already exist in the old table for the INSERT ... SELECT to succeed.
                foreach (PropertyInfo pi in tp.GetProperties())
                {
                    ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                    if (ca != null)
                    {
                        cColumns += pi.Name + ", ";
                    }
                }
                // Strips the trailing ", ". A type with no ColumnAttribute property leaves an
                // empty string here, and Substring throws.
                cColumns = cColumns.Substring(0, cColumns.Length - 2);
                
                string tableName = tp.Name;
                // After the rename, the old name is free. CreateTable's probe SELECT therefore
                // fails, and it returns CREATE TABLE text rather than ALTER TABLE text.
                RenameTable(tableName, tableName + "_TEMP", db);
                string cSQL = CreateTable<T>(db);
                ExecuteNonQuery2(db, cSQL);
                cSQL = "";
                // On SQL Server, the copied ids go into an identity column, which needs
                // IDENTITY_INSERT ON for the duration of the INSERT. The provider is taken from
                // the primary configuration.
                if (IsMsSql)
                {
                    cSQL += "SET IDENTITY_INSERT " + tableName + " ON \r\n";
                }
                cSQL +=
               " INSERT INTO " + tableName + " (" + cColumns + ") " +
               " SELECT " + cColumns +
               " FROM " + tableName + "_TEMP ";
                if (IsMsSql)
                {
                    cSQL += "\r\n SET IDENTITY_INSERT " + tableName + " OFF ";
                }

                ExecuteNonQuery2(db, cSQL);
                // Between the rename and this drop, the rows live only in the _TEMP table. The
                // drop comes last, so the data is discarded only after the copy has run.
                ExecuteNonQuery2(db, "DROP TABLE " + tableName + "_TEMP");

                return true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Counts sqlite_master entries of type 'table' with the given name. SQLite returns count
        /// as a 64-bit integer, which is why the result can be unboxed straight to long.
        /// </summary>
        static bool TableExists(string tablename, DbConnection db = null)
        {
            string cSQL = "";
            bool result = false;
            try
            {
                if (IsSQLite)
                {
                    cSQL = "SELECT count(name) FROM sqlite_master WHERE type='table' AND name=@value1";
                }
                long qtdColumn = (long)DAL.ExecuteScalar(db, cSQL, tablename);

                return qtdColumn > 0;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, tablename + "|" + cSQL);
                throw ex;
            }
        }

        public static bool AddField(CustomField customField, DbConnection db = null)
        {
            return false;
        }
        /// <summary>
        /// MySQL names the table with ON; the other branch uses the table.index form. Errors are
        /// logged and turned into a false result, so a failed drop does not stop the caller.
        /// </summary>
        public static bool DropIndex(string tablename, string indexname, DbConnection db = null)
        {
            bool result = false;
            try
            {
                string cSQL = "";
                if (IsMySql)
                {
                    cSQL = "drop index " + indexname + " on " + tablename;
                }
                else
                {
                    cSQL = "drop index " + tablename + "." + indexname;
                }
                DAL.ExecuteNonQuery2(db, cSQL);
                result = true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex);
            }
            return result;
        }

        public static bool AddIndex(string tablename, string fieldnames, bool unique, DbConnection db = null, int commandTimeout = 30)
        {
            // Index names are derived, so the same call always targets the same index. Example:
            // with tablename Logs and fieldnames "idUser, time", the comma swap gives "idUser_
            // time" and removing spaces gives "idUser_time", so the index is idx_Logs_idUser_time.
            string indexname = "idx_" + tablename + "_" + fieldnames.Replace(",", "_").Replace(" ", "");
            string cSQL = "";
            bool result = false;
            try
            {
                cSQL = "create ";
                if (unique)
                {
                    cSQL += " unique ";
                }
                cSQL += " index " + indexname + " on " + tablename + " (" + fieldnames + ") ";
                // The timeout is supplied by the caller here, unlike most calls in this class,
                // which use 30 seconds.
                DAL.ExecuteNonQuery2(db, commandTimeout, cSQL);
                result = true;
            }
            catch (Exception ex)
            {
                // Any failure, including an index that already exists, is logged and reported as
                // false instead of being thrown.
                LogFile.Error(ex, "Este erro não tem influência no sistema");
            }
            return result;
        }
        public static bool AddConstraint(string tablename, string name, string type, DbConnection db = null)
        {
            return false;
        }

        /// <summary>
        /// The syntax is chosen from the primary provider even when db is given. SQL Server uses
        /// sp_rename; other providers use ALTER TABLE ... RENAME TO.
        /// </summary>
        public static void RenameTable(string from, string to, DbConnection db = null)
        {
            string sSQL = "";
            if(IsMsSql)
            {
                sSQL = "exec sp_rename " + from + ", " + to;
                ExecuteNonQuery2(db, sSQL);
            } 
            else
            {
                sSQL = "ALTER TABLE " + from + " RENAME TO " + to;
                ExecuteNonQuery2(db, sSQL);
            }
            
        }

        /// <summary>
        /// Returns, without executing it, the DDL that brings table T in line with its
        /// ColumnAttribute properties. That is a full CREATE TABLE when the table cannot be read,
        /// an ALTER TABLE adding only the missing columns when it can, or null when nothing is
        /// missing.
        /// </summary>
        public static string CreateTable<T>(DbConnection db = null)
        {
            Type tp = typeof(T);

            // T must carry TableAttribute; otherwise ta is null and the next line throws.
            // GetCustomAttribute returns a fresh attribute instance on each call, so defaulting
            // Name here and forcing IsNull below affect only this call.
            TableAttribute ta = (TableAttribute)tp.GetCustomAttribute(typeof(TableAttribute));
            if (ta.Name == null)
                ta.Name = tp.Name;

            // cProvider is the primary provider's invariant name, or, when db is given, the
            // connection's type name. Both contain the .SQLite, .MySqlClient or .SqlClient marker
            // that CreateField receives.
            string cProvider = ConnectionProvider;
            if (db != null)
            {
                cProvider = db.ToString();
            }

            DataTable tb;
            // The probe reads at most one row, only to learn the column set; DataAdapter.Fill
            // builds the columns even for an empty table. Any exception, typically a missing
            // table, leaves tb null and switches to CREATE mode.
            try
            {
                string sql = "";
                sql += "SELECT * FROM " + tp.Name + " LIMIT 1";
                // SQL Server has no LIMIT, so TOP 1 is used. This choice follows the primary
                // provider.
                if (IsMsSql)
                {
                    sql = "SELECT TOP 1 * FROM " + tp.Name;
                }

                if (db != null)
                {
                    tb = DAL.Select(db, sql);
                }
                else
                {
                    tb = DAL.Select(sql);
                }
            }
            catch (Exception)
            {
                tb = null;
            }

            string cTypes = "";
            // T-SQL takes a single ADD followed by a comma-separated column list, so ADD is
            // written only before the first missing column. MySQL and SQLite need ADD COLUMN
            // before each column.
            bool AddAdded = false; // Necessário para SQL Server ADD
            {
                foreach (PropertyInfo pi in tp.GetProperties())
                {
                    ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));

                    if (ca != null)
                    {
                        if (tb != null)
                        {
                            // Columns the probe already returned are skipped, so only missing ones
                            // are emitted.
                            if (tb.Columns.Contains(pi.Name))
                                continue;

                            if (IsMsSql)
                            {
                                if (!AddAdded)
                                    cTypes += "\t ADD ";

                                AddAdded = true;
                            }
                            else
                                cTypes += "\t ADD COLUMN ";
                        } 
                        else
                        {
                            cTypes += "\t";
                        }

                        // Columns added to an existing table are made nullable, so rows already in
                        // it do not violate the new column.
                        if (tb != null)
                            ca.IsNull = true;

                        // Each entry ends with a comma, CR and LF, three characters in all. The
                        // trim below removes exactly those from the last entry.
                        cTypes += ca.CreateField(pi, cProvider, db) + ",\r\n";

                        if (db == null)
                        {
                            // SQLite can add only one column per ALTER TABLE statement, so the
                            // loop stops after the first missing column. CheckTable calls
                            // CreateTable again for the next one.
                            if (IsSQLite && tb != null)
                                break;

                            continue;
                        }
                        else
                        {
                            // SQLite altera uma coluna por vez
                            if (db.IsSQLiteDB() && tb != null)
                                break;
                            else
                                continue;
                        }

                    }
                }

                // Null tells CheckTable that the table is already complete.
                if (string.IsNullOrEmpty(cTypes))
                    return null;

                // Example: two missing MySQL columns a and b produce "ADD COLUMN a ...," and "ADD
                // COLUMN b ...," each followed by CRLF. Dropping the last three characters leaves
                // a list ready to be closed with a semicolon.
                cTypes = cTypes.Substring(0, cTypes.Length - 3);
                // Any generated change, except for Syncs, forces CheckTables to run its full check
                // and extra validations even when the versions match.
                if (typeof(T) != typeof(Syncs))
                    CheckAll = true;

                string cSQL = (tb == null ? "CREATE TABLE " : "ALTER TABLE ") + ColumnAttribute.GetFieldName(ta.Name, ConnectionProvider, db);

                if (tb == null)
                {
                    // Table-level constraints are appended only when creating the table. On an
                    // existing table, CheckConstraint adds them separately.
                    if (!string.IsNullOrEmpty(ta.ConstraintMySQL))
                        cTypes += ",\r\n" + ta.ConstraintMySQL;
                    cSQL += "(\r\n";

                    cSQL += cTypes + ");\r\n\r\n";
                }
                else
                    cSQL += "\r\n" + cTypes + ";\r\n\r\n";
                return cSQL;
            }
        }

        /// <summary>
        /// Adds each table-level constraint from TableAttribute.ConstraintMySQL with its own ALTER
        /// TABLE ... ADD statement. The text is split on commas, so a single constraint must not
        /// itself contain a comma; a two-column key list, for example, would be cut in two.
        /// </summary>
        public static void CheckConstraint<T>(DbConnection db = null) where T : new()
        {
            Type tp = typeof(T);

            TableAttribute ta = (TableAttribute)tp.GetCustomAttribute(typeof(TableAttribute));
            if (ta.Name == null)
                ta.Name = tp.Name;

            if (string.IsNullOrEmpty(ta.ConstraintMySQL))
                return;

            string cSQL = "ALTER TABLE " + ColumnAttribute.GetFieldName(ta.Name, ConnectionProvider);

            string[] constraints = ta.ConstraintMySQL.Split(',');
            foreach(string constraint in constraints)
            {
                // Each constraint has its own try, so one that already exists or otherwise fails
                // does not stop the rest. Failures are dropped silently.
                try
                {
                    // On a second connection, backticks are stripped so MySQL-style quoting does
                    // not break other providers. On the primary connection, the text is sent
                    // unchanged with a 120-second timeout, and lTry is set so ExecuteNoLock
                    // swallows errors.
                    if (db != null)
                    {
                        string ncSQL = cSQL + " ADD " + constraint;
                        ncSQL = ncSQL.Replace("`", "");
                        ExecuteNonQuery2(db, ncSQL);
                    }
                    else
                    {
                        DAL.ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
                        {
                            using (DbCommand cmd = CreateCommand(120, fc, cn, cSQL + " ADD " + constraint))
                            {


                                cmd.ExecuteNonQuery();
                            }
                        }, true);
                    }
                }
                catch (Exception)
                {
                }
                
            }
            // The OK line is logged whether or not any constraint was actually added.
            Logger.AddLog("DB Check: " + typeof(T).Name + " OK");
            LogFile.Info("DB Check: " + typeof(T).Name + " OK");

        }
        /// <summary>
        /// Brings table T up to date and, when db is a second database, fills it from the primary
        /// one. The loop runs CreateTable until no DDL remains. The flags it sets decide which
        /// IDALCheck hooks run afterwards and whether rows are copied.
        /// </summary>
        public static void CheckTable<T>(DbConnection db = null) where T: new()
        {
            Logger.AddLog("CheckTable|" + typeof(T).Name);
            LogFile.Info(typeof(T).Name);
            string tname = "DB Check: " + typeof(T).Name;
            // temp is true when the last statement run was an ALTER TABLE. camposAlterados records
            // that UpdateTable already ran, and tabelaAlterada marks an altered table.
            // semAlteracao marks a table that needed no DDL at all, which skips everything after
            // the loop except Refresh.
            bool temp = false;
            bool camposAlterados = false;
            bool tabelaAlterada = false;
            bool semAlteracao = false;
            while (true)
            {
                camposAlterados = false;
                string cSQL = CreateTable<T>(db);

                bool isHsqlDb = false;
                if (cSQL != null)
                {
                    // Backticks are removed when the primary provider is SQL Server or when db is
                    // a non-MySQL connection. Only MySQL-bound output keeps them.
                    if (IsMsSql || (db != null && !db.GetType().FullName.Contains(".MySqlClient")))
                        isHsqlDb = true;
                }

                if (isHsqlDb)
                {
                    cSQL = cSQL.Replace("`", "");
                }

                // No DDL is left, so the table matches T. UpdateTable and CreateIndexes run here.
                // On SQLite, after a run of single-column ALTERs, the AlterTable hook is finally
                // called.
                if (string.IsNullOrEmpty(cSQL))
                {
                    IDALCheck serv = new T() as IDALCheck;
                    if (serv != null)
                    {

                        serv.UpdateTable(Config.Language, VersaoBanco, db);
                        camposAlterados = true;
                        serv.CreateIndexes(db);

                    }

                    // temp is still true from the previous iteration's ALTER. That is how the
                    // SQLite path knows columns were added one at a time before this point.
                    if (IsSQLite && temp)
                    {
                        IDALCheck servAlter = new T() as IDALCheck;
                        if (servAlter != null)
                            servAlter.AlterTable(Config.Language, VersaoBanco, db);
                        tabelaAlterada = true;
                    }
                    else
                        semAlteracao = true;

                    break;
                }
                // Whether the statement is an ALTER or a CREATE is read from its text. This drives
                // both the SQLite repeat and the AlterTable hook below.
                temp = cSQL.StartsWith("ALTER TABLE");

                try
                {
                    Logger.AddLog("Vai atualizar tabela: " + cSQL);
                    if (db == null)
                    {
                        // DDL on the primary connection goes through ExecuteLock, so on SQLite it
                        // is serialized with other locked work. The 30000-second timeout allows
                        // slow DDL on large tables.
                        DAL.ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
                        {
                            using (DbCommand cmd = CreateCommand(30000, fc, cn, cSQL))
                            {
                                cmd.ExecuteNonQuery();
                            }
                        });
                    }
                    else
                    {
                        ExecuteNonQuery(db, 30000, cSQL);
                    }

                }
                catch (Exception ex)
                {
                    // A failed statement is logged as a warning, not thrown, and the flow
                    // continues as if it had run.
                    Logger.AddLog(new Exception(tname + " ERRO SQL: " + cSQL, ex), System.Diagnostics.EventLogEntryType.Warning);
                    LogFile.Error(ex, "");
                }
                if (temp)
                {
                    // SQLite added just one column, so the loop repeats to let CreateTable find
                    // the next missing one.
                    if (IsSQLite && !string.IsNullOrEmpty(cSQL))
                        continue;

                    IDALCheck serv = new T() as IDALCheck;
                    if (serv != null)
                        serv.AlterTable(Config.Language, VersaoBanco, db);
                    tabelaAlterada = true;
                }
                break;
            }
            if (!semAlteracao)
            {
                // Runs only after a CREATE, not an ALTER, and only on the primary connection. When
                // db is given, seeding is skipped and that database receives the primary's rows
                // instead.
                if (!tabelaAlterada && (CreateDefaults || typeof(T) == typeof(ControlVersion)))
                {
                    if (db == null) //Só executa se estiver na conexão principal
                    {
                        IDALCheck serv = new T() as IDALCheck;
                        if (serv != null)
                            serv.CreateTable(Config.Language, db);
                    }
                }
                // Migration to a second database: rows of T are read from the primary connection
                // and inserted into db with their original keys. This happens only when the target
                // table was created or altered in this call.
                if (db != null)
                {
                    string idColName = "id";
                    // The key column name defaults to "id" and is replaced by the first
                    // primary-key property found.
                    foreach (PropertyInfo pi in typeof(T).GetProperties())
                    {
                        ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));

                        if (ca != null && ca.IsPrimaryKey)
                        {
                            idColName = pi.Name;
                            break;
                        }
                    }

                    // Logs is copied in bulk pages by BulkMigrate rather than row by row.
                    if (typeof(T).Name == "Logs")
                    {
                        // transfere de forma bulk os logs
                        BulkMigrate<T>(db);
                    }
                    else
                    {
                        // List<T>() with no arguments reads the whole table from the primary
                        // connection into memory.
                        List<T> objs = List<T>();
                        long QtdRecProc = 1;

                        foreach (T obj in objs)
                        {
                            PropertyInfo prop = obj.GetType().GetProperty(idColName);
                            try
                            {
                                // Negating the key makes Save<T>(db, obj, true) insert the row
                                // with its original id, with IDENTITY_INSERT on for SQL Server.
                                // Example: id 15 becomes -15, and Save writes key 15. A key
                                // property holding an int cannot be unboxed to long, so the catch
                                // below negates it as an int instead.
                                prop.SetValue(obj, (long?)(((long)prop.GetValue(obj)) * -1));
                                // QtdRecProc starts at 1 and grows once per row. This line
                                // therefore logs at the 1000th, 2000th and later multiples, before
                                // that row is saved.
                                if (QtdRecProc % 1000 == 0)
                                {
                                    Logger.AddLog("1000 novas linhas inseridas em: " + typeof(T).Name + ", Progresso = " + QtdRecProc.ToString() + "/" + objs.Count.ToString());
                                }
                            }
                            catch
                            {
                                int oldId = (int)prop.GetValue(obj);
                                prop.SetValue(obj, -1 * oldId);
                            }
                            try
                            {
                                // A row that fails to save is logged and skipped, and the copy
                                // goes on with the next row.
                                Save<T>(db, obj, true);
                            }
                            catch (Exception ex)
                            {
                                LogFile.Error(ex, typeof(T).Name);
                            }
                            finally
                            {
                                QtdRecProc++;
                            }
                        }
                    }
                    Logger.AddLog("Atualizou tabela " + typeof(T).Name);

                }
                {
                    // UpdateTable is skipped when it already ran inside the loop. CreateIndexes
                    // runs either way.
                    IDALCheck serv = new T() as IDALCheck;
                    if (serv != null)
                    {
                        if (!camposAlterados)
                            serv.UpdateTable(Config.Language, VersaoBanco, db);
                        serv.CreateIndexes(db);
                    }
                }
            }
            // Refresh runs on every path, including a table that needed no change.
            IDALEnable enable = new T() as IDALEnable;
            if (enable != null)
                enable.Refresh();
        }

        /// <summary>
        /// Copies table T from the primary connection into db in pages of 250,000 rows. When db is
        /// MySQL it uses LOAD DATA through MySqlBulkLoader; otherwise it uses SqlBulkCopy.
        /// </summary>
        public static void BulkMigrate<T>(DbConnection db)
        {
            string db1 = typeof (T).Name;
            // The page loop is bounded by the row count of Logs, read through the 10-second count
            // cache; CheckTable calls this method only for Logs. Example: 600,000 rows give pages
            // at offsets 0, 250,000 and 500,000.
            int limit = DAL.Count<Logs>();
            int offset = 0;
            int regPag = 250000;

            while(offset < limit)
            {
                // Each page is read from the primary connection with the provider's LIMIT/OFFSET
                // or OFFSET/FETCH suffix.
                DataTable data = DAL.Select(regPag, offset, "SELECT * FROM " + db1);
                if (GetFactory(db).ToString().Contains("MySql"))
                {
                    // BULK INSERT in MySQL

                    StringBuilder sLines = new StringBuilder();
                    foreach (DataRow reg in data.Rows)
                    {
                        // Each field becomes CSV text matching the loader settings. NULL becomes
                        // \N, and a DateTime becomes yyyy-MM-dd HH:mm:ss, dropping fractions of a
                        // second. Everything else is double-quoted with backslash, quote, CR and
                        // LF escaped. Example: He said "hi" becomes "He said \"hi\"".
                        string[] row = reg.ItemArray.Select(field => {
                            if (field == null || field == DBNull.Value)
                                return "\\N";
                            if (field.GetType() == typeof(DateTime))
                                return Convert.ToDateTime(field).ToString("yyyy-MM-dd HH:mm:ss");
                            else
                                return "\"" + field.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
                        }).ToArray<string>();
                        
                        sLines.Append(string.Join(",", row)).Append('\n');
                    }
                    // The page is staged in one fixed file in the application folder. It is
                    // overwritten for each page and deleted after the load.
                    string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\" + "temporary-migrator.csv";
                    File.WriteAllText(filePath, sLines.ToString());
                    // A separate connection is opened with AllowLoadLocalInfile=true. The MySQL
                    // connector requires this before a client-side file can be sent with LOAD DATA
                    // LOCAL.
                    using (MySqlConnection connection = new MySqlConnection(db.ConnectionString + ";AllowLoadLocalInfile=true"))
                    {
                        var loader = new MySqlBulkLoader(connection)
                        {
                            Local = true,
                            TableName = db1,
                            FileName = filePath,
                            FieldTerminator = ",",
                            LineTerminator = "\n",
                            FieldQuotationCharacter = '"',
                            FieldQuotationOptional = true,
                            EscapeCharacter = '\\'
                        };
                        // Columns are listed by name in DataTable order, so each CSV field lands
                        // in the column it was read from.
                        loader.Columns.Clear();
                        foreach (DataColumn column in data.Columns)
                        {
                            loader.Columns.Add(column.ColumnName);
                        }

                        loader.Load();
                    }
                    File.Delete(filePath);
                }
                else
                {
                    // BULK INSERT in SQL Server
                    var connection = new System.Data.SqlClient.SqlConnection(db.ConnectionString);
                    // Any non-MySQL target takes this SqlBulkCopy path, with columns mapped by
                    // identical name.
                    var sqlBulk = new System.Data.SqlClient.SqlBulkCopy(connection);
                    sqlBulk.DestinationTableName = db1;

                    // Map the data table with sql columns
                    foreach (DataColumn column in data.Columns)
                    {
                        sqlBulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    }

                    connection.Open();
                    sqlBulk.WriteToServer(data);
                    connection.Close();
                }
                offset += regPag;
            }

        }

        /// <summary>
        /// Reads the newest ControlVersion row (Load with id 0 selects the highest key) and
        /// compares it with VersaoAtual and the running software version. A newer database throws,
        /// and an identical pair returns at once. Otherwise, a new ControlVersion row recording the
        /// current version is appended.
        /// </summary>
        public static bool UpdateControlVersion(DbConnection db = null)
        {
            LogFile.Info("");
            ControlVersion vc = DAL.Load<ControlVersion>(0, true, db);
            VersaoBanco = vc.Versao;
            LogFile.Info(string.Format("Banco: {0} ({1}) => {2} ({3})", VersaoBanco, vc.Software ?? "?", DAL.VersaoAtual, Software.VersionSW));
            Logger.AddLogDetail(string.Format("Banco: {0} ({1}) => {2} ({3})", VersaoBanco, vc.Software ?? "?", DAL.VersaoAtual, Software.VersionSW));
            if (DAL.VersaoAtual < VersaoBanco)
                throw new Exception("Não é possível usar versão posterior de banco de dados");
            // Both the schema number and the software string must match to skip the update. A new
            // build on an unchanged schema therefore still records a row.
            if (DAL.VersaoAtual == VersaoBanco && vc.Software == Software.VersionSW)
            {
                return true;
            }

            if (VersaoBanco < VersaoAtual || vc.Software != Software.VersionSW)
            {
                Logger.AddLogDetail("Validação Adicional, CheckAll: " + CheckAll);
                // Example: a stored version of 170 against VersaoAtual 174 gives "Migrado da
                // versão 170". The same version with different software gives "Banco Atualizado".
                // The text is logged.
                if (VersaoBanco < VersaoAtual)
                    vc.Info = "Migrado da versão " + VersaoBanco.ToString();
                else
                    vc.Info = "Banco Atualizado";

                Logger.AddLog(vc.Info);
                LogFile.Info(vc.Info);

                VersaoBanco = vc.Versao = VersaoAtual;

                // id 0 makes Save insert a new row and fill in its generated key, so the version
                // history accumulates rather than being overwritten.
                ControlVersion vc2 = new ControlVersion();
                vc2.id = 0;
                vc2.Versao = VersaoAtual;
                vc2.Data = DateTime.Now;
                vc2.Software = Software.VersionSW;
                vc2.IP = Config.AccessIP;

                DAL.Save(db, vc2);
            }
            return true;
        }

        /// <summary>
        /// Registra o sistema operacional do MySQL (se ativo)
        /// </summary>
        public static void CheckMysqlOSRunON(DbConnection db = null)
        {
            // Queries the primary connection only, even when db is given. The result is written to
            // the log file.
            if (IsMySql)
            {
                DataTable tbTMP = DAL.Select("SELECT @@version_compile_os");
                LogFile.Info("Operating System: " + tbTMP.Rows[0]["@@version_compile_os"]?.ToString());
            }
        }

        /// <summary>
        /// Consulta se o nome das tabelas MySQL é or não case-sensitive
        /// </summary>
        public static void MySQLIsCaseSensitive(DbConnection db = null)
        {
            if (IsMySql)
            {
                DataTable tbTMP = DAL.Select("SELECT @@lower_case_table_names");
                // The setting is reported as not case-sensitive only when it is "1"; any other
                // value, such as 0 or 2, is reported as case-sensitive.
                LogFile.Info("Case Sensitive: " + (tbTMP.Rows[0]["@@lower_case_table_names"].ToString() == "1" ? "Não" : "Sim"));
            }
        }

        /// <summary>
        /// Verifica se alguma coluna ou tabelas acessada atualmente precisam ser criadas
        /// </summary>
        /// <returns>true: banco já está na versão atual; false: tabelas foram verificadas</returns>
        public static bool CheckTables(DbConnection db = null, bool updateProgress = false)
        {
            // Runs the schema check for every entity on the primary connection or on db. It
            // returns true early when nothing has changed and CheckAll is false. Otherwise it
            // checks each table in a fixed order, applies version-gated repairs, logs totals and
            // returns false.
            LogFile.Info("begin");
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 6 ,"iniciando migração");
            }
            // ControlVersion must exist before Load<ControlVersion> can read the stored version,
            // so it is checked first.
            CheckTable<ControlVersion>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 7 , "");
            }
            ControlVersion vc = DAL.Load<ControlVersion>(0, true, db);
            VersaoBanco = vc.Versao;
            LogFile.Info(string.Format("Banco: {0} ({1}) => {2} ({3})", VersaoBanco, vc.Software ?? "?", DAL.VersaoAtual, Software.VersionSW));
            Logger.AddLogDetail(string.Format("Banco: {0} ({1}) => {2} ({3})", VersaoBanco, vc.Software ?? "?", DAL.VersaoAtual, Software.VersionSW));
            if (DAL.VersaoAtual < VersaoBanco)
                throw new Exception("Não é possível usar versão posterior de banco de dados");
            Syncs.InitMemoryTable();
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 8 , "");
            }
            // Early exit when the schema number and software string are unchanged and no full
            // check is forced.
            if (!CheckAll && DAL.VersaoAtual == VersaoBanco && vc.Software == Software.VersionSW)
            {
                return true;
            }
            Logger.AddLogDetail(new string('=',50) + " CHECK DB START");
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 9 , "");
            }
            CheckTable<ConfigNamesValues>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 10 , "");
            }
            CheckTable<ChangeLogs>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 11 , "");
            }
            CheckTable<Operators>(db);
            
            CheckTable<UserTypes>(db);
            if (updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 12, "");
            }
            // Users and Groups are checked before the tables that the repairs below link to them,
            // such as UserGroups, Cards and Templates.
            CheckTable<Users>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 13 , "");
            }
            CheckTable<Templates>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 14 , "");
            }
            CheckTable<Cards>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 15 , "");
            }
            CheckTable<Groups>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 16 , "");
            }
            CheckTable<GroupTypes>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 18 , "");
            }
            CheckTable<OperatorTypes>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 19 , "Logs");
            }
            CheckTable<Logs>(db);
            CheckTable<LogMessages>(db);
            CheckTable<AlarmLogs>(db);
            CheckTable<LoginAttemptLogs>(db);
            CheckTable<SecurityAuditLog>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 20 , "");
            }
            CheckTable<Devices>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 21 , "");
            }
            CheckTable<UserGroups>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 22 , "");
            }
            CheckTable<DeviceRelays>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 23 , "");
            }
            CheckTable<OperatorTypeModules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 28 , "");
            }
            CheckTable<IdentificationModes>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 24 , "");
            }
            CheckTable<IdentificationRules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 25 , "");
            }
            CheckTable<GroupIdentificationRules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 26 , "");
            }
            CheckTable<TypeIdentificationRules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 27 , "");
            }
            CheckTable<UserIdentificationRules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 29 , "");
            }
            CheckTable<ModeIdentificationRules>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 30 , "");
            }
            CheckTable<ConfigFields>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 31 , "");
            }
            CheckTable<ConfigFieldsValues>(db);
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 32 , "");
            }
            CheckTable<OperatorTypeGroups>(db);
            
            if(updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 33 , "");
            }
            CheckTable<ADFields>(db);
            // The extra validations run whenever this point is reached because of CheckAll, an
            // older schema or a different software string.
            if (CheckAll || VersaoBanco < VersaoAtual || vc.Software != Software.VersionSW)
            {
                Logger.AddLogDetail("Validação Adicional, CheckAll: " + CheckAll);
                // MySQL branch, taken when either the primary provider or db is MySQL.
                if (IsMySql || (db != null && db.GetFactory().ToString().Contains("MySql")))
                {
                    CheckConstraint<Users>(db);
                    CheckConstraint<Templates>(db);
                    CheckConstraint<Cards>(db);
                    CheckConstraint<Groups>(db);
                    CheckConstraint<GroupTypes>(db);
                    CheckConstraint<OperatorTypes>(db);
                    CheckConstraint<Logs>(db);
                    CheckConstraint<Devices>(db);
                    CheckConstraint<UserGroups>(db);
                    CheckConstraint<DeviceRelays>(db);
                    CheckConstraint<OperatorTypeModules>(db);

                    // All repairs share one try, so the first failing statement skips the
                    // remaining repairs and the trigger creation. The exception is discarded.
                    try
                    {

                        // Version gates compare against the version read before the update, so
                        // each repair runs when upgrading past that version. Example: a database
                        // at 100 gets the <104 and <116 steps but not the <95 one.
                        if (VersaoBanco < 95)
                        {
                            string cSQL = "UPDATE users SET idArea = 0,  dataLastLog = '2000-01-01' ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "UPDATE devices SET idLastLogContingency = 0 ";
                            ExecuteNonQuery2(db, cSQL);
                        }

                        if (VersaoBanco < 104)
                        {
                            // Each pair drops and re-adds a foreign key to Users(id) with ON
                            // DELETE CASCADE ON UPDATE CASCADE. Both statements travel in one
                            // command string.
                            string cSQL = "ALTER TABLE UserGroups DROP FOREIGN KEY fkUserGroups; ALTER TABLE UserGroups ADD CONSTRAINT fkUserGroups FOREIGN KEY (idUser) REFERENCES Users(id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Cards DROP FOREIGN KEY fkCards1; ALTER TABLE Cards ADD CONSTRAINT fkCards1 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Templates DROP FOREIGN KEY fkTemplates; ALTER TABLE Templates ADD CONSTRAINT fkTemplates FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE UserIdentificationRules DROP FOREIGN KEY fkUserIdentificationRules2; ALTER TABLE UserIdentificationRules ADD CONSTRAINT fkUserIdentificationRules2 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE CreditTypeUsers DROP FOREIGN KEY fkCreditTypeUsers; ALTER TABLE CreditTypeUsers ADD CONSTRAINT fkCreditTypeUsers FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE UserAccessRules DROP FOREIGN KEY fkUserAccessRules2; ALTER TABLE UserAccessRules ADD CONSTRAINT fkUserAccessRules2 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Vehicles ADD CONSTRAINT fkVehicles FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE NO ACTION ON UPDATE CASCADE;" +
                                "ALTER TABLE Vehicles ADD CONSTRAINT fkVehicles2 FOREIGN KEY (idGroup) REFERENCES Groups (id) ON DELETE NO ACTION ON UPDATE CASCADE;";
                            ExecuteNonQuery2(db, cSQL);
                            
                        }
                        if (VersaoBanco < 116)
                        {
                            Cards.UpdateAllCardsByConfig();
                        }
                        // The logs triggers are recreated on every extended check, not only after
                        // a version gate.
                        createLastLogsTriggers(db);
                    }
                    catch(Exception ex)
                    {
                        string temp = ex.Message;
                    }

                }
                
                // SQLite branch. It depends on the primary provider and is skipped when
                // updateProgress is true; in that mode, triggers are created at the end by
                // CreateTriggers using db's own provider.
                if (IsSQLite && !updateProgress)
                {
                    try
                    {

                        if (VersaoBanco < 95)
                        {
                            string cSQL = "UPDATE users SET idArea = 0,  dataLastLog = '2000-01-01' ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "UPDATE devices SET idLastLogContingency = 0 ";
                            ExecuteNonQuery2(db, cSQL);
                        }
                        // Example gates: stored versions 103, 140 and 148 to 151 rebuild the
                        // tables, while 141 or 152 do not.
                        if (VersaoBanco < 104 || VersaoBanco == 140 || (VersaoBanco >= 148 && VersaoBanco < 152))
                        {
                            // SQLite cannot change the foreign keys of an existing table, so each
                            // table is rebuilt. The steps are: drop any leftover copy, create
                            // Name2 with the wanted constraints, copy the rows, drop the original,
                            // and rename the copy.
                            string cSQL = "DROP TABLE IF EXISTS UserGroups2;\r\n" +
                                 "                                                                            CREATE TABLE [UserGroups2](" +
                                 "                                                                            [id] INTEGER NOT NULL PRIMARY KEY, " +
                                 "                                                                            [idUser] INTEGER NOT NULL, " +
                                 "                                                                            [idGroup] INTEGER NOT NULL, " +
                                 "                                                                            [isVisitor] INTEGER NULL, " +
                                 "                                                                            CONSTRAINT `fkUserGroups` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE, \r\n" +
                                 "                                                                            CONSTRAINT `fkUserGroups2` FOREIGN KEY(`idGroup`) REFERENCES `groups` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION); \r\n" +
                                 "                                                                            INSERT INTO UserGroups2 (id, idUser, idGroup, isVisitor) SELECT id, idUser, idGroup, isVisitor FROM UserGroups;\r\n" +
                                 "                                                                            DROP TABLE IF EXISTS UserGroups ;\r\n" +
                                 "                                                                            ALTER TABLE UserGroups2 RENAME TO UserGroups;  ";
                            ExecuteNonQuery2(db, cSQL);


                            cSQL = "DROP TABLE IF EXISTS Templates2; \r\n" +
                                 "                                                                           CREATE TABLE [Templates2]( [id] INTEGER NOT NULL PRIMARY KEY, " +
                                 "                                                                           [idUser] INTEGER NOT NULL, " +
                                 "                                                                           [panic] BIT NOT NULL, " +
                                 "                                                                           [idType] INTEGER NOT NULL, " +
                                 "                                                                           [templatePC] TEXT NULL, \r\n" +
                                 "                                                                           [templateDevice] TEXT NULL, " +
                                 "                                                                           CONSTRAINT `fkTemplates` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE); \r\n" +
                                 "                                                                           INSERT INTO Templates2 (id, idUser, panic, idType, templatePC, templateDevice) SELECT id, idUser, panic, idType, templatePC, templateDevice FROM Templates; \r\n" +
                                 "                                                                           DROP TABLE IF EXISTS Templates; \r\n" +
                                 "                                                                           ALTER TABLE Templates2 RENAME TO Templates";
                            ExecuteNonQuery2(db, cSQL);

                            cSQL = "DROP TABLE IF EXISTS Cards2; \r\n" +
                                "  CREATE TABLE[Cards2]( [id] INTEGER NOT NULL PRIMARY KEY," +
                                " [idUser] INTEGER NULL, [number] INTEGER NOT NULL, [idType] INTEGER NULL, " +
                                "[type] INTEGER NOT NULL, [numberStr] VARCHAR(50) NULL, [idVehicle] INTEGER NULL, " +
                                "                    CONSTRAINT `fkCards1` FOREIGN KEY(`idUser`) REFERENCES `users`(`id`) " +
                                "  ON DELETE CASCADE ON UPDATE CASCADE);\r\n" +
                                "                                                                           INSERT INTO Cards2 (id, idUser, number, idType, type, numberStr, idVehicle) SELECT id, idUser, number, idType, type, numberStr, idVehicle FROM Cards; \r\n";

                            // The Cards rebuild is built over two string assignments but runs as
                            // one command.
                            cSQL += "DROP TABLE IF EXISTS Cards; \r\n" +
                                                                                                       "ALTER TABLE Cards2 RENAME TO Cards";
                            ExecuteNonQuery2(db, cSQL);

                            cSQL = "DROP TABLE IF EXISTS UserIdentificationRules2;\r\n" +
                                                                                                    "                                                                                    CREATE TABLE [UserIdentificationRules2]( [id] INTEGER NOT NULL PRIMARY KEY, " +
                                                                                                    "                                                                                    [idIdentificationRule] INTEGER NOT NULL, " +
                                                                                                    "                                                                                    [idUser] INTEGER NOT NULL, " +
                                                                                                    "                                                                                    CONSTRAINT `fkUserIdentificationRules` FOREIGN KEY (`idIdentificationRule`) REFERENCES `identificationrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION, " +
                                                                                                    "                                                                                    CONSTRAINT `fkUserIdentificationRules2` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE);" +
                                                                                                    "                                                                                    INSERT INTO UserIdentificationRules2 (id, idIdentificationRule, idUser) SELECT id, idIdentificationRule, idUser FROM  UserIdentificationRules; \r\n" +
                                                                                                    "                                                                                    DROP TABLE IF EXISTS UserIdentificationRules; \r\n" +
                                                                                                    "                                                                                    ALTER TABLE UserIdentificationRules2 RENAME TO UserIdentificationRules;";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "DROP TABLE IF EXISTS CreditTypeUsers2;\r\n" +
                                                                                                    "                                                                            CREATE TABLE [CreditTypeUsers2]( [id] INTEGER NOT NULL PRIMARY KEY, " +
                                                                                                    "                                                                            [idUser] INTEGER NOT NULL, " +
                                                                                                    "                                                                            [idCreditType] INTEGER NOT NULL, " +
                                                                                                    "                                                                            [balance] INTEGER NOT NULL, " +
                                                                                                    "                                                                            CONSTRAINT `fkCreditTypeUsers` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE, \r\n" +
                                                                                                    "                                                                            CONSTRAINT `fkCreditTypeUsers2` FOREIGN KEY(`idCreditType`) REFERENCES `creditTypes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION); \r\n" +
                                                                                                    "                                                                            INSERT INTO CreditTypeUsers2 (id, idUser, idCreditType, balance) SELECT id, idUser, idCreditType, balance FROM CreditTypeUsers;\r\n" +
                                                                                                    "                                                                            DROP TABLE IF EXISTS CreditTypeUsers;\r\n" +
                                                                                                    "                                                                            ALTER TABLE CreditTypeUsers2 RENAME TO CreditTypeUsers;";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "DROP TABLE IF EXISTS UserAccessRules2; \r\n" +
                                                                                                    "                                                                                CREATE TABLE [UserAccessRules2]( [id] INTEGER NOT NULL PRIMARY KEY, " +
                                                                                                    "                                                                                [idAccessRule] INTEGER NOT NULL, [idUser] INTEGER NOT NULL, [isEscort] INTEGER NULL, " +
                                                                                                    "                                                                                CONSTRAINT `fkUserAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION, " +
                                                                                                    "                                                                                CONSTRAINT `fkUserAccessRules2` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE); \r\n" +
                                                                                                    "                                                                                INSERT INTO UserAccessRules2 (id, idAccessRule, idUser, isEscort) SELECT id, idAccessRule, idUser, isEscort FROM UserAccessRules; \r\n" +
                                                                                                    "                                                                                DROP TABLE IF EXISTS UserAccessRules; \r\n" +
                                                                                                    "                                                                                ALTER TABLE UserAccessRules2 RENAME TO UserAccessRules;";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "DROP TABLE IF EXISTS Vehicles2; \r\n" +
                                                                                                    "                                                                                CREATE TABLE [Vehicles2]( [id] INTEGER NOT NULL PRIMARY KEY, " +
                                                                                                    "                                                                                [idUser] INTEGER NULL, [idGroup] INTEGER NULL, [plate] VARCHAR(50) NULL, [brand] VARCHAR(50) NULL, " +
                                                                                                    "                                                                                [model] VARCHAR(50) NULL, [color] VARCHAR(50) NULL, " +
                                                                                                    "                                                                                CONSTRAINT `fkVehicles` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE NO ACTION ON UPDATE CASCADE,\r\n" +
                                                                                                    "                                                                                CONSTRAINT `fkVehicles` FOREIGN KEY (`idGroup`) REFERENCES `groups` (`id`) ON DELETE NO ACTION ON UPDATE CASCADE); \r\n" +
                                                                                                    "                                                                                INSERT INTO Vehicles2 (id, idUser, idGroup, plate, brand, model, color) SELECT id, idUser, idGroup, plate, brand, model, color FROM Vehicles; \r\n" +
                                                                                                    "                                                                                DROP TABLE IF EXISTS Vehicles; \r\n" +
                                                                                                    "                                                                                ALTER TABLE Vehicles2 RENAME TO Vehicles;";
                            ExecuteNonQuery2(db, cSQL);
                        }
                        if (VersaoBanco < 116)
                        {
                            Cards.UpdateAllCardsByConfig();
                        }

                        createLastLogsTriggersSQLite(db);
                    }
                    catch (Exception ex)
                    {
                        string temp = ex.Message;
                    }

                }

                // SQL Server branch with the same repairs in DROP CONSTRAINT syntax. It is skipped
                // when updateProgress is true.
                if (IsMsSql && !updateProgress)
                {
                    try
                    {
                        //  Última versão que teve problemas com as constraints, por garantia vamos hardcoded as criações das constraints

                        if (VersaoBanco < 104)
                        {
                            string cSQL = "ALTER TABLE UserGroups DROP CONSTRAINT fkUserGroups; ALTER TABLE UserGroups ADD CONSTRAINT fkUserGroups FOREIGN KEY (idUser) REFERENCES Users(id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Cards DROP CONSTRAINT fkCards1; ALTER TABLE Cards ADD CONSTRAINT fkCards1 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Templates DROP CONSTRAINT fkTemplates; ALTER TABLE Templates ADD CONSTRAINT fkTemplates FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE UserIdentificationRules DROP CONSTRAINT fkUserIdentificationRules2; ALTER TABLE UserIdentificationRules ADD CONSTRAINT fkUserIdentificationRules2 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE CreditTypeUsers DROP CONSTRAINT fkCreditTypeUsers; ALTER TABLE CreditTypeUsers ADD CONSTRAINT fkCreditTypeUsers FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE UserAccessRules DROP CONSTRAINT fkUserAccessRules2; ALTER TABLE UserAccessRules ADD CONSTRAINT fkUserAccessRules2 FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE CASCADE ON UPDATE CASCADE; ";
                            ExecuteNonQuery2(db, cSQL);
                            cSQL = "ALTER TABLE Vehicles ADD CONSTRAINT fkVehicles FOREIGN KEY (idUser) REFERENCES Users (id) ON DELETE NO ACTION ON UPDATE CASCADE;" +
                                " ALTER TABLE Vehicles ADD CONSTRAINT fkVehicles2 FOREIGN KEY (idGroup) REFERENCES Groups (id) ON DELETE NO ACTION ON UPDATE CASCADE;";
                            ExecuteNonQuery2(db, cSQL);
                            
                        }

                        if (VersaoBanco < 116)
                        {
                            Cards.UpdateAllCardsByConfig();
                        }

                        createLastLogsTriggerMsSQL(db);
                    }
                    catch (Exception ex)
                    {
                        string temp = ex.Message;
                    }

                }

            }

            Logger.AddLogDetail(new string('=', 50) + " CHECK DB END");
            // The totals use the primary connection even when db is given. Each count is queried
            // twice, once for each log target.
            Logger.AddLog("Totais! User: " + ExecuteScalar("SELECT Count(1) FROM Users")?.ToString() +
                " Template: " + ExecuteScalar("SELECT Count(1) FROM Templates")?.ToString() +
                " Cards: " + ExecuteScalar("SELECT Count(1) FROM Cards")?.ToString() +
                " Devices: " + ExecuteScalar("SELECT Count(1) FROM Devices")?.ToString());

            LogFile.Info("Totais! User: " + ExecuteScalar("SELECT Count(1) FROM Users")?.ToString() +
                " Template: " + ExecuteScalar("SELECT Count(1) FROM Templates")?.ToString() +
                " Cards: " + ExecuteScalar("SELECT Count(1) FROM Cards")?.ToString() +
                " Devices: " + ExecuteScalar("SELECT Count(1) FROM Devices")?.ToString());

            // Counts the Users rows with idType=1 and deleted=0, and the subset whose dateLimit is
            // still in the future.
            Logger.AddLog("Visitantes Total: " + ExecuteScalar("SELECT Count(1) FROM Users WHERE deleted=0 AND idType=1")?.ToString() +
                " Ativos: " + ExecuteScalar("SELECT Count(1) FROM Users WHERE idType=1 AND deleted=0 AND dateLimit>@value1", DateTime.Now)?.ToString());

            LogFile.Info("Visitantes Total: " + ExecuteScalar("SELECT Count(1) FROM Users WHERE deleted=0 AND idType=1")?.ToString() +
                " Ativos: " + ExecuteScalar("SELECT Count(1) FROM Users WHERE idType=1 AND deleted=0 AND dateLimit>@value1", DateTime.Now)?.ToString());

            // With updateProgress, the triggers are created here for db's provider, because the
            // provider-specific repair blocks above were skipped in this mode.
            if (updateProgress == true)
            {
                UtilNotify.Set(UtilNotify.Migrando, 26, "");
                CreateTriggers(db);
            }

            // False tells the caller that the tables were checked, as opposed to the early true.
            return false;
        }

        /// <summary>
        /// Dispatches by db's own connection type. db must not be null, since IsMySqlDB, IsSQLiteDB
        /// and IsMsSqlDB call db.ToString().
        /// </summary>
        static void CreateTriggers(DbConnection db)
        {
            if (db.IsMySqlDB())
                createLastLogsTriggers(db);

            if (db.IsSQLiteDB())
                createLastLogsTriggersSQLite(db);

            if (db.IsMsSqlDB())
                createLastLogsTriggerMsSQL(db);
        }

        /// <summary>
        /// MySQL triggers that keep Users.idArea and Users.dataLastLog in step with logs whose
        /// event is 7 and whose idUser is positive. Both triggers are dropped first, so this can
        /// run repeatedly.
        /// </summary>
        public static void createLastLogsTriggers(DbConnection db)
        {
            DropTriggerInsert(db);
            DropTriggerUpdate(db);
            // Insert trigger: a row with idlogdevice > 0 is ignored when the same user already has
            // an event-7 log with a later time, so a late device log does not move the user back.
            // Rows with idlogdevice 0 always update the user.
            string cSQL = @"CREATE TRIGGER logs_AFTER_INSERT AFTER INSERT ON logs FOR EACH ROW 
                                                    BEGIN 
	                                                    DECLARE UPD bool;
                                                        SET UPD := true;
	                                                    IF (NEW.idUser>0 AND NEW.event = 7) THEN 
		                                                    IF (NEW.idlogdevice>0) THEN 
			                                                    IF ((SELECT COUNT(1) FROM LOGS WHERE EVENT = 7 AND idUser = NEW.idUser AND time > NEW.time)>0) THEN
				                                                    SET UPD := false;
			                                                    END IF;
		                                                    END IF;

		                                                    IF (UPD) THEN
				                                                    UPDATE users set idArea = NEW.idArea, dataLastLog = NEW.time where users.id = NEW.idUser; 
		                                                    END IF;
	                                                    END IF; 
                                                    END";
            // Update trigger: there is no time check, so any updated event-7 row copies its area
            // and time to the user.
            string cSQL2 = @"CREATE TRIGGER logs_AFTER_UPDATE AFTER UPDATE ON logs FOR EACH ROW 
                                                    BEGIN 
                                                    IF (NEW.idUser>0 AND NEW.event = 7) THEN 
                                                    UPDATE users set idArea = NEW.idArea, dataLastLog = NEW.time where users.id = NEW.idUser; 
                                                    END IF; 
                                                    END ";

            // Each trigger is one command. The whole BEGIN ... END body reaches the server as a
            // single statement, so no client-side DELIMITER is needed.
            if (db == null)
            {
                DAL.ExecuteNonQuery2(db, cSQL);
                DAL.ExecuteNonQuery2(db, cSQL2);
            }
            else
            {
                DAL.ExecuteNonQuery(db, cSQL);
                DAL.ExecuteNonQuery(db, cSQL2);
            }
        }

        public static void createLastLogsTriggerMsSQL(DbConnection db)
        {
            DropTriggerInsert(db);
            DropTriggerUpdate(db);
            // SQL Server fires a trigger once per statement, and the variables take their values
            // from a single row of INSERTED. The insert trigger updates the user only if no
            // event-7 log for that user is later than the new row, without the device condition
            // used on MySQL.
            string cSQL = @"CREATE TRIGGER logs_AFTER_INSERT 
                                                ON Logs AFTER INSERT
                                                AS BEGIN
                                                        DECLARE 
                                                        @idArea BIGINT,
                                                        @event INT,
                                                        @idUser BIGINT,
                                                        @lastLog DATETIME

		                                                SELECT @idArea = idArea, @idUser = idUser, @event = event, @lastLog = time FROM INSERTED

                                                        IF(@idUser > 0 AND @event = 7 AND (SELECT COUNT(1) FROM LOGS WHERE EVENT = 7 AND idUser = @idUser AND time > @lastLog) = 0)
		                                                BEGIN
			                                                UPDATE Users Set idArea = @idArea, dataLastLog = @lastLog WHERE id = @idUser
		                                                END
                                                END";
            string cSQL2 = @"CREATE TRIGGER logs_AFTER_UPDATE
                                                ON Logs AFTER UPDATE
                                                AS BEGIN
                                                        DECLARE 
                                                        @idArea BIGINT,
                                                        @event INT,
                                                        @idUser BIGINT,
                                                        @lastLog DATETIME

		                                                SELECT @idArea = idArea, @idUser = idUser, @event = event, @lastLog = time FROM INSERTED

                                                        IF(@idUser > 0 AND @event = 7)
		                                                BEGIN
			                                                UPDATE Users Set idArea = @idArea, dataLastLog = @lastLog WHERE id = @idUser
		                                                END
                                                END";

            // The update trigger is created before the insert trigger here. The two are
            // independent, so the order has no effect.
            if (db == null)
            {
                DAL.ExecuteNonQuery2(db, cSQL2);
                DAL.ExecuteNonQuery2(db, cSQL);
            }
            else
            {
                DAL.ExecuteNonQuery(db, cSQL2);
                DAL.ExecuteNonQuery(db, cSQL);
            }
        }

        /// <summary>
        /// SQLite versions of the two triggers, each inside its own try. A failure of one is
        /// logged, and the other is still attempted.
        /// </summary>
        public static void createLastLogsTriggersSQLite(DbConnection db)
        {
            try
            {
                if (db != null)
                    DropTriggerInsert(db);

                // The WHEN clause limits the insert trigger to rows with idlogdevice = 0 and no
                // later event-7 log for the user. This is stricter than the MySQL trigger, which
                // also updates from device rows when they are the latest.
                string cSQL = @"CREATE TRIGGER logs_AFTER_INSERT AFTER INSERT ON logs FOR EACH ROW
	                                                        WHEN (NEW.idUser>0 AND NEW.event = 7 AND NEW.idlogdevice=0 AND (SELECT COUNT(1) FROM LOGS WHERE EVENT = 7 AND idUser = NEW.idUser AND time > NEW.time) = 0) BEGIN
				                                                        UPDATE users set idArea = NEW.idArea, dataLastLog = NEW.time where users.id = NEW.idUser; 
	                                                        END; 
                                                        END";
                if (db == null)
                {
                    DAL.ExecuteNonQuery2(db, cSQL);
                }
                else
                {
                    DAL.ExecuteNonQuery(db, cSQL);
                }
            }
            catch (Exception e) { 
                LogFile.Error(e);
            }

            try
            {
                if (db != null)
                    DropTriggerUpdate(db);

                string cSQL2 = @"CREATE  TRIGGER logs_AFTER_UPDATE AFTER UPDATE ON logs FOR EACH ROW 
							                                                        WHEN (NEW.idUser>0 AND NEW.event = 7) BEGIN 
							                                                        UPDATE users set idArea = NEW.idArea, dataLastLog = NEW.time where users.id = NEW.idUser; 
                                                        END ; ";
                if (db == null)
                {                   
                    DAL.ExecuteNonQuery2(db, cSQL2);
                }
                else
                {
                    DAL.ExecuteNonQuery(db, cSQL2);
                }
            }
            catch (Exception e) { 
                LogFile.Error(e);
            }
        }

        /// <summary>
        /// MySQL and SQLite accept DROP TRIGGER IF EXISTS; on SQL Server the trigger is first
        /// looked up in sys.objects with type 'TR'. The provider is db's when db is given,
        /// otherwise the primary's.
        /// </summary>
        public static void DropTriggerInsert(DbConnection db)
        {
            string cSQL = "DROP TRIGGER IF EXISTS logs_AFTER_INSERT";
            if ((db != null && db.IsMsSqlDB()) || (db == null && IsMsSql))
            {
                cSQL = @"IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'logs_AFTER_INSERT') 
                AND type = 'TR')
	            DROP TRIGGER logs_AFTER_INSERT";
            }
            DAL.ExecuteNonQuery2(db, cSQL);
        }

        public static void DropTriggerUpdate(DbConnection db)
        {
            string cSQL = "DROP TRIGGER IF EXISTS logs_AFTER_UPDATE";
            if ((db != null && db.IsMsSqlDB()) || (db == null && IsMsSql))
            {
                cSQL = @"IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'logs_AFTER_UPDATE') 
                AND type = 'TR')
	            DROP TRIGGER logs_AFTER_UPDATE";
            }
            DAL.ExecuteNonQuery2(db, cSQL);
        }

        /// <summary>
        /// Verifica se um objeto <code>T</code> existe em banco de acordo com a condição <paramref name="where"/>
        /// </summary>
        /// <typeparam name="T">Objeto para selecionar em banco de dados</typeparam>
        /// <param name="where">Condição SQL</param>
        /// <param name="values">Bind de valores do SQL</param>
        /// <returns><code>true</code> Se encontrar o objeto <code>T</code> no banco</returns>
        public static bool Exist<T>(string where, params object[] values)
        {
            // Follows the same rules as Count<T>(where, values): an empty where uses the cached
            // table count, and a where starting with SELECT runs as given.
            return Count<T>(where, values) > 0;
        }

        public static void ValidateGeneric<T>(T obj)
        {
            if (IsSQLite == true)
            {
                DataTable tb = Select(
                                     "SELECT name, type FROM pragma_table_info(@value1) where type like 'VARCHAR%';", typeof(T).Name);

                foreach (DataRow row in tb.Rows)
                {
                    // "VARCHAR(50)" becomes "50" by removing the prefix and the closing
                    // parenthesis.
                    int maxSize = Util.GetInt(row["type"].ToString().Replace("VARCHAR(", string.Empty).Replace(")", string.Empty), 0);
                    // Columns without a property of the same name are ignored. The length of the
                    // value's ToString() is what is measured.
                    PropertyInfo info = typeof(T).GetProperty(row["name"].ToString());
                    if (info != null)
                    {
                        object value = info.GetValue(obj);
                        if (value != null)
                        {
                            if (value.ToString().Length > maxSize)
                                throw new Exception(Localization.TranslateArgs("exceptionstringsize", row["name"].ToString()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Quantidade de registros na tabela <code>T</code> 
        /// </summary>
        /// <returns>Retorna quantidade de registro (usa cache de 10s)</returns>
        public static int Count<T>(bool useCache = true)
        {
            // With caching, a table's count is queried at most once every 10 seconds; calls inside
            // that window return the stored number even if rows have changed. Example: a count
            // read at 12:00:00 is reused until 12:00:10.
            if (useCache)
            {
                string cName = typeof(T).Name;
                Count1Cache item = cacheQTD.Find((Count1Cache l) => l.name == cName);
                // A new entry has the default date, so the check below cannot return early and the
                // first call always queries.
                if (item == null)
                {
                    item = new Count1Cache() { name = cName };
                    cacheQTD.Add(item);
                }
                else if (DateTime.Now < item.date)
                    return item.qtd;
                item.date = DateTime.Now.AddSeconds(10);
                // The expiry is set before the query runs. If the query throws, the entry keeps
                // the new expiry with the previous count.
                item.qtd = Util.GetInt(ExecuteScalar("SELECT count(1) FROM " + cName), 0);
                return item.qtd;
            }
            else
                return Util.GetInt(ExecuteScalar("SELECT count(1) FROM " + typeof(T).Name), 0);
        }

        /// <summary>
        /// Retorna a contagem de registros ou um SQL que foi passado em <paramref name="where"/>
        /// </summary>
        /// <typeparam name="T">Objeto para selecionar em banco de dados</typeparam>
        /// <param name="where">Condição SQL ou vazio para retornar a quatidade de objetos em <code>T</code>, ou um SQL completo</param>
        /// <param name="values">Bind de valores do SQL</param>
        /// <returns>Se <paramref name="where"/> for vazio: Retorna a quantidade de objetos em <code>T</code>, se for um SQL completo, retorna o resultado efetuando <i>ExecuteScalar</i>  </returns>
        public static int Count2<T>(DbConnection db, string where, params object[] values)
        {
            // Runs on db, except that an empty where falls back to the cached count on the primary
            // connection. Example: where "deleted=0" on Users becomes SELECT Count(1) FROM Users
            // WHERE deleted=0.
            if (string.IsNullOrEmpty(where))
                return Count<T>();
            // The first test is case-sensitive and the second uppercases the text, so "select ..."
            // is also run as a complete query.
            if (where.StartsWith("SELECT ", StringComparison.InvariantCulture))
                return Util.GetInt(ExecuteScalar(db, where, values), 0);
            if (where.ToUpper().StartsWith("SELECT ", StringComparison.InvariantCulture))
                return Util.GetInt(ExecuteScalar(db, where, values), 0);
            return Util.GetInt(ExecuteScalar(db, "SELECT Count(1) FROM " + typeof(T).Name + " WHERE " + where, values), 0);
        }

        /// <summary>
        /// Primary-connection version of Count2, with the same three cases.
        /// </summary>
        public static int Count<T>(string where, params object[] values)
        {
            if (string.IsNullOrEmpty(where))
                return Count<T>(true);
            if (where.StartsWith("SELECT ", StringComparison.InvariantCulture))
                return Util.GetInt(ExecuteScalar(where, values), 0);
            if (where.ToUpper().StartsWith("SELECT ", StringComparison.InvariantCulture))
                return Util.GetInt(ExecuteScalar(where, values), 0);
            return Util.GetInt(ExecuteScalar("SELECT Count(1) FROM " + typeof(T).Name + " WHERE " + where, values), 0);
        }

        /// <summary>
        /// Carrega um objeto <code>T</code> 
        /// </summary>
        /// <typeparam name="T">Objeto para inicialização</typeparam>
        /// <param name="id">ID do objeto a ser inicializado (<code>0</code> = registro de maior id)</param>
        /// <param name="loadItens">Indica se deve ser carregado os itens associados</param>
        /// <param name="level">Nivel de processamento (interno). </param>
        /// <returns>Instancia do objeto carregado, se não encontrar o registro, retorna o valor padrão</returns>
        public static T Load<T>(long id, bool loadItens = true, DbConnection db = null, int level = 0) where T : new()
        {
            // Returns default(T), which is null for classes, when no single matching row exists.
            T obj = new T();
            if (Load(id, obj, loadItens, db, level))
                return obj;
            return default(T);
        }

        public static bool Load<T>(long id, T obj, bool loadItens = true, DbConnection db = null, int level = 0) where T : new()
        {
            DataTable tb;
            // chave da tabela: a propriedade [Column(IsPrimaryKey = true)], como em Delete
            string key = typeof(T).GetProperties().FirstOrDefault(pi => ((ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute)))?.IsPrimaryKey == true)?.Name ?? "id";
            // The id is inlined into the SQL as a number.
            string cSQL = "SELECT * FROM " + typeof(T).Name + " WHERE " + key + "=" + id.ToString();

            // An id of 0 means the row with the highest key. Example: Load<ControlVersion>(0)
            // reads SELECT * FROM ControlVersion WHERE id = (select max(id) from ControlVersion).
            if (id == 0)
                cSQL = "SELECT * FROM " + typeof(T).Name + " WHERE " + key + " = (select max(" + key + ") from  " + typeof(T).Name + " ) ";


            if (db == null)
                tb = Select(cSQL);
            else
                tb = Select(db, cSQL);

            // Only exactly one row is bound. No match, including the id 0 case on an empty table,
            // returns false and leaves obj untouched.
            if (tb.Rows.Count == 1)
            {
                DALobject.Bind(obj, tb.Rows[0]);
                // loadItens lets IDAL types load their associated records, with level passed
                // through to LoadComplete.
                if (loadItens)
                    (obj as IDAL)?.LoadComplete(level);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Carrega o registro da tabela <code>T</code> de acordo com a condição <paramref name="cField"/> = <paramref name="cValue"/> convertendo maiusculo/minusculo
        /// </summary>
        public static T LoadBy<T>(string cField, string cValue) where T : new()
        {
            // Case-insensitive lookup that returns an object only when exactly one row matches.
            DataTable tb;
            string cSQL = "";
            string nomeTabela = typeof(T).Name;

            // SQLite's UPPER folds only ASCII letters. The column is therefore first passed
            // through PrepareComparatorSQLite to uppercase accented letters, and the value is
            // uppercased in C#. Other providers apply UPPER to both sides in SQL.
            if (IsSQLite)
                cSQL = "SELECT * FROM " + typeof(T).Name + " WHERE " + DAL.PrepareComparatorSQLite(ColumnAttribute.GetFieldName(cField, ConnectionProvider)) + "=@value1";
            else
                cSQL = "SELECT * FROM " + typeof(T).Name + " WHERE UPPER(" + ColumnAttribute.GetFieldName(cField, ConnectionProvider) + ")=UPPER(@value1)";


            // On SQLite the parameter is already uppercase, matching the uppercased column
            // expression; for example, "josé" is sent as "JOSÉ".
            tb = IsSQLite ? Select(cSQL, cValue.ToUpper()) : Select(cSQL, cValue);
            if (tb.Rows.Count == 1)
            {
                T obj = new T();
                DALobject.Bind(obj, tb.Rows[0]);
                (obj as IDAL)?.LoadComplete(0);
                return obj;
            }

            // Several matches are logged as a warning and treated as not found.
            if (tb.Rows.Count > 1)
            {
                Logger.AddLog("ATENÇÃO: " + typeof(T).Name + " com " + cField + "='" + cValue + "' retonou " + tb.Rows.Count + " registros");
            }
            return default(T);
        }

        /// <summary>
        /// Carrega o registro da tabela <code>T</code> de acordo com a condição <paramref name="cField"/> = <paramref name="nValue"/>
        /// </summary>
        public static T LoadBy<T>(string cField, long nValue) where T : new()
        {
            DataTable tb;
            // nValue is inlined as a number. More than one match is logged and returns default.
            string cSQL = "SELECT * FROM " + typeof(T).Name + " WHERE " + ColumnAttribute.GetFieldName(cField, ConnectionProvider) + "=" + nValue.ToString();
            tb = Select(cSQL);
            if (tb.Rows.Count == 1)
            {
                T obj = new T();
                DALobject.Bind(obj, tb.Rows[0]);
                (obj as IDAL)?.LoadComplete(0);
                return obj;
            }

            if (tb.Rows.Count > 1)
            {
                Logger.AddLog("ATENÇÃO: " + typeof(T).Name + " com " + cField + "=" + nValue.ToString() + " retonou " + tb.Rows.Count + " registros");
            }
            return default(T);
        }

        /// <summary>
        /// Carrega um registro da tabela <code>T</code> de acordo com a condição <paramref name="cWhere"/>
        /// </summary>
        /// <param name="cWhere">Condições SQL sem WHERE</param>
        /// <param name="prms">Valores que serão referenciados em <paramref name="cWhere"/> com <code>@value1</code> referenciando <code>prms[0]</code>, <code>@value2</code> referenciando <code>prms[1]</code>  e assim por diante até <code>@valueN</code> referenciando <code>prms[N-1]</code></param>
        /// <returns>Registro encontrado ou o valor padrão</returns>
        public static T LoadWhereLevel<T>(int level, string cWhere, params object[] prms) where T : new()
        {
            // Returns default when zero rows or more than one row match. level is passed to
            // LoadComplete.
            DataTable tb = Select("SELECT * FROM " + typeof(T).Name + " WHERE " + cWhere, prms);
            if (tb.Rows.Count == 1)
            {
                T obj = new T();
                DALobject.Bind(obj, tb.Rows[0]);
                (obj as IDAL)?.LoadComplete(level);
                return obj;
            }

            return default(T);
        }
        /// <summary>
        /// Carrega um registro da tabela <code>T</code> de acordo com a condição <paramref name="cWhere"/>
        /// </summary>
        /// <param name="cWhere">Condições SQL sem WHERE</param>
        /// <param name="prms">Valores que serão referenciados em <paramref name="cWhere"/> com <code>@value1</code> referenciando <code>prms[0]</code>, <code>@value2</code> referenciando <code>prms[1]</code>  e assim por diante até <code>@valueN</code> referenciando <code>prms[N-1]</code></param>
        /// <returns>Registro encontrado ou o valor padrão</returns>
        public static T LoadWhere<T>(string cWhere, params object[] prms) where T : new()
        {
            // Same as LoadWhereLevel with level 0.
            DataTable tb = Select("SELECT * FROM " + typeof(T).Name + " WHERE " + cWhere, prms);
            if (tb.Rows.Count == 1)
            {
                T obj = new T();
                DALobject.Bind(obj, tb.Rows[0]);
                (obj as IDAL)?.LoadComplete(0);
                return obj;
            }

            return default(T);
        }

        /// <summary>
        /// Cria objeto da classe <code>T</code> usando a View <paramref name="rv"/> 
        /// </summary>
        public static T From<T>(DataRowView rv) where T : new()
        {
            return From<T>(rv.Row);
        }
        /// <summary>
        /// Cria objeto da classe <code>T</code> usando a linha <paramref name="row"/> da tabela de resultado
        /// </summary>
        public static T From<T>(DataRow row) where T : new()
        {
            // Binds the row only. Unlike the Load methods, it does not call LoadComplete.
            T obj = new T();
            DALobject.Bind(obj, row);
            return obj;
        }

        /// <summary>
        /// Retorna uma lista de objetos T de acordo com o SQL-Where <paramref name="sqlwhere"/> 
        /// </summary>
        /// <param name="sqlwhere">Condição SQL onde "@valueN" == values[N-1], ou um SQL completo iniciado por "SELECT "</param>
        /// <param name="order">ORDER BY</param>
        /// <param name="limit">SELECT * LIMIT / SELECT * TOP</param>
        /// <param name="offset">LIMIT / TOP</param>
        /// <param name="values">Valores SQL do bind de valores</param>
        /// <returns></returns>
        public static List<T> List<T>(string sqlwhere = null, string order = null, int limit = 0, int offset = 0, params object[] values) where T : new()
        {
            // Builds SELECT * FROM T and adds WHERE sqlwhere. When sqlwhere begins with "SELECT "
            // (case-sensitive), it is used as the whole query instead.
            string cSQL = "SELECT * FROM " + typeof(T).Name;
            if (!string.IsNullOrEmpty(sqlwhere))
            {
                if (sqlwhere.StartsWith("SELECT ", StringComparison.InvariantCulture))
                {
                    cSQL = sqlwhere;
                }
                else
                    cSQL += " WHERE " + sqlwhere;
            }
            // An order clause that contains a single quote or a backslash is dropped without
            // error.
            if (!string.IsNullOrEmpty(order) && !order.Contains("\'") && !order.Contains("\\"))
            {
                cSQL += " ORDER BY " + order;
            }
            // ReturnLimitOffSetScript returns an empty suffix when limit is 0 or when the
            // dbMSSql2008 setting is on.
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            DataTable tb = Select(cSQL, values);
            bool deveriaSelecionarLimitOffSet = Convert.ToBoolean(Config.Values[Parameters.dbMSSql2008, false]);

            // With dbMSSql2008 on, the full result was fetched and the page is cut in memory.
            // Example: with 25 rows, offset 20 and limit 10, rows 20 to 24 are kept.
            if (deveriaSelecionarLimitOffSet && limit > 0)
            {
                if (typeof(T) == typeof(Users))
                    Console.Write("YEP");

                {
                    // Remove manualmente valores, pois MSSql2008 não suporta limit ao Offset

                    DataTable ntb = tb.Clone();
                    for (int QtdRecProc = offset; (QtdRecProc < (limit + offset) && QtdRecProc < tb.Rows.Count); QtdRecProc++)
                        ntb.Rows.Add(tb.Rows[QtdRecProc].ItemArray);
                    tb.Clear();
                    tb = ntb.Copy();
                }
            }

            List<T> objs = new List<T>();
            for (int QtdRecProc = 0; QtdRecProc < tb.Rows.Count; QtdRecProc++)
                objs.Add(From<T>(tb.Rows[QtdRecProc]));
            return objs;
        }

        /// <summary>
        /// Retorna uma lista de objetos long[] para ajudar na definição de conjunto selecionado
        /// </summary>
        /// <param name="field">Campo em formato SQL para selecionar</param>
        /// <param name="sqlwhere">Condição SQL onde "@valueN" == values[N-1], ou um SQL completo iniciado por "SELECT "</param>
        /// <param name="order">ORDER BY</param>
        /// <param name="limit">SELECT * LIMIT / SELECT * TOP</param>
        /// <param name="offset">LIMIT / TOP</param>
        /// <param name="values">Valores SQL do bind de valores</param>
        /// <returns></returns>
        public static List<long> ListValues<T>(string field, string sqlwhere = null, string order = null, int limit = 0, int offset = 0, params object[] values) where T : new()
        {
            // Selects a single expression per row and keeps it as a long.
            string cSQL = "SELECT " + field + " FROM " + typeof(T).Name;
            if (!string.IsNullOrEmpty(sqlwhere))
            {
                if (sqlwhere.StartsWith("SELECT ", StringComparison.InvariantCulture))
                {
                    cSQL = sqlwhere;
                }
                else
                    cSQL += " WHERE " + sqlwhere;
            }
            if (!string.IsNullOrEmpty(order) && !order.Contains("\'") && !order.Contains("\\"))
            {
                cSQL += " ORDER BY " + order;
            }
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            DataTable tb = Select(cSQL, values);
            List<long> objs = new List<long>();
            for (int QtdRecProc = 0; QtdRecProc < tb.Rows.Count; QtdRecProc++)
            {
                // Null, non-numeric and zero values all come back from GetLong as 0 and are left
                // out. Example: 5, NULL, 0, 7 gives [5, 7].
                if (Util.GetLong(tb.Rows[QtdRecProc].ItemArray[0], 0) != 0)
                    objs.Add(Util.GetLong(tb.Rows[QtdRecProc].ItemArray[0], 0));
            };
            return objs;
        }

        /// <summary>
        /// Cria uma lista de objetos T de a partir de uma tabela já tratada
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tb"></param>
        /// <returns></returns>
        public static List<T> List<T>(DataTable tb) where T : new()
        {
            // Binds each row as From<T> does; no LoadComplete is called.
            List<T> objs = new List<T>();
            for (int QtdRecProc = 0; QtdRecProc < tb.Rows.Count; QtdRecProc++)
                objs.Add(From<T>(tb.Rows[QtdRecProc]));
            return objs;
        }

        /// <summary>
        /// Retornas as linhas passadas como uma lista de objetos T
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        public static List<T> List<T>(DataRow[] rows) where T : new()
        {
            List<T> objs = new List<T>();
            for (int QtdRecProc = 0; QtdRecProc < rows.Length; QtdRecProc++)
                objs.Add(From<T>(rows[QtdRecProc]));
            return objs;
        }

        /// <summary>
        /// Equivalento a List()
        /// </summary>
        /// <returns></returns>
        public static T[] Array<T>(string sqlwhere = null, string order = null, int limit = 0, int offset = 0, params object[] values) where T : new()
        {
            return List<T>(sqlwhere, order, limit, offset, values).ToArray();
        }

        public static T[] ToArray<T>(string sql, params object[] prm)
        {
            return ToList<T>(sql, prm).ToArray();
        }

        /// <summary>
        /// Casts the first column of each row straight to T, which is an unboxing. The column's
        /// runtime type must be exactly T (SQLite integers, for example, arrive as long), and a
        /// NULL (DBNull) throws.
        /// </summary>
        public static List<T> ToList<T>(string sql, params object[] prm)
        {
            DataTable tb = Select(sql, prm);
            List<T> l = new List<T>();
            for (int i = 0; i < tb.Rows.Count; i++)
                l.Add((T)tb.Rows[i][0]);
            return l;
        }

        public static long Save<T>(T obj, long idOperator = 0, bool lTry = false, bool isPathUpdate = false)
        {
            // Primary-connection form of the logging Save.
            return Save<T>(null, obj, idOperator, lTry, isPathUpdate);
        }


        /// <summary>
        /// Salva registro e gera log de alteração
        /// </summary>
        /// <param name="cnT">Conexão DB, se null abrirá conexão</param>
        /// <param name="obj">Objeto a ser salvo ou alterado dados</param>
        /// <param name="idOperator">ID do operador para gravar em log (0 não grava)</param>
        /// <param name="lTry">Indica que não deve emitir exception em caso de erro (se der erro vai gravar no EventLog)</param>
        /// <returns>ID do objeto salvo</returns>
        public static long Save<T>(DbConnection cnT, T obj, long idOperator, bool lTry = false, bool isPathUpdate = false)
        {
            // Everything below runs under saveLock. The user-versioning path depends on this,
            // because it reads SELECT MAX(ID) right after its insert, and the lock keeps other
            // saves in this process from inserting in between.
            lock (saveLock)
            {
                Type tp = obj.GetType();
                long nID = 0;
                string cTable = tp.Name;
                string cPK = null;
                // IDAL objects are validated before any write and receive SaveComplete after it.
                IDAL bo = obj as IDAL;
                Users user = new Users();
                long userId = 0;
                int deleteInt = 0;
                DataTable oldValue = null;
                DataTable newValue = null;
                bool shouldDoChangeLog = false;



                if (bo != null)
                {
                    // Validate needs a connection, so if none was supplied one is opened here and
                    // then used for the save itself. At the end of Save, cnT is closed and
                    // disposed, whether it was opened here or passed in by the caller.
                    bool abriuConexao = cnT == null;
                    if (abriuConexao)
                        cnT = DAL.CreateConnection(out DbProviderFactory dbfx);

                    try
                    {
                        ValidateGeneric(obj);

                        bo.Validate(cnT);
                    }
                    catch
                    {
                        // A failed validation disposes only a connection opened here and rethrows,
                        // so nothing is written.
                        if (abriuConexao)
                            cnT.Dispose();
                        throw;
                    }
                }

                // Users are versioned. Saving an existing user that is not deleted (id != 0,
                // deleted 0) inserts a new row, and the old row is retired after the write.
                if (tp.Name == "Users")
                {
                    userId = Util.GetLong(obj.GetType().GetProperty("id").GetValue(obj), 0);
                    deleteInt = Util.GetInt(obj.GetType().GetProperty("deleted").GetValue(obj), 0);
                    string cSenha = Util.GetString(obj.GetType().GetProperty("hash").GetValue(obj), null);
                    string cSenha2 = Util.GetString(obj.GetType().GetProperty("password").GetValue(obj), null);
                    if (userId != 0 && deleteInt == 0)
                    {
                        user = Load<Users>(userId);
                        if (user != null)
                        {
                            // When idType is 1 and dateLimit has passed, idArea is reset to 0
                            // before saving.
                            if (user.idType == 1 && user.dateLimit < DateTime.Now)
                            {
                                obj.GetType().GetProperty("idArea").SetValue(obj, 0);
                            }

                        }  
                            

                         // A null hash together with an empty password means no new password was
                         // given. The stored hash and salt are then copied from the current row,
                         // so the new version keeps the credentials.
                         if (cSenha == null && cSenha2 == "" && user != null)
                        {
                            string cHash = Util.GetString(obj.GetType().GetProperty("hash").GetValue(user), null);
                            obj.GetType().GetProperty("hash").SetValue(obj, cHash);
                            string cSalt = Util.GetString(obj.GetType().GetProperty("salt").GetValue(user), null);
                            obj.GetType().GetProperty("salt").SetValue(obj, cSalt);
                        }
                    }

                } else if (tp.Name == "Logs")
                {
                    Logs logObj = obj as Logs;
                    if(logObj != null)
                    {
                        // Applies only to new logs (id null). The device's dateLastLog is updated
                        // through a nested Save, and with AlarmOnAccessDenied a deniedAccess log
                        // also writes an AlarmLogs row. These nested saves re-enter saveLock on
                        // the same thread.
                        if(!logObj.id.HasValue)
                        {
                            if(logObj.idDevice > 0)
                            {
                                Devices devObj = DAL.Load<Devices>(logObj.idDevice);
                                if(devObj != null)
                                {
                                    devObj.dateLastLog = DateTime.Now;
                                    DAL.Save<Devices>(devObj, 0);
                                }
                            }
                            if (Config.AlarmOnAccessDenied && logObj.EventType == BrileDex.iDAccess.EventTypes.deniedAccess)
                            {
                                DAL.Save<AlarmLogs>(new AlarmLogs()
                                {
                                    idDevice = logObj.idDevice,
                                    idEvent = 0,
                                    idCause = 97,
                                    idUser = logObj.idUser,
                                    time = Util.ConvertToUnixTimestamp(logObj.time)
                                }, 0);
                            }
                        }
                    }
                }

                // For these three tables, a change log is wanted even when no column-level change
                // is detected below.
                if (tp.Name == "DeviceRelays" || tp.Name == "UserAccessRules"
                    || tp.Name == "GroupAccessRules"
                    )
                {
                    shouldDoChangeLog = true;
                }


                bool SetID = false;
                StringBuilder sXML = new StringBuilder("<campos>\r\n");
                DALobject objLog = obj as DALobject;
                // ExecuteNoLock opens its own connection cn, but the command prefers cnT when
                // there is one. With lTry set, an exception inside is stored in lastError and Save
                // continues.
                ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
                {
                    using (DbCommand cmd = fc.CreateCommand())
                    {
                        string cSQL = "";
                        string cCompPar = "";
                        object oValue;
                        cmd.Connection = cnT ?? cn;
                        foreach (PropertyInfo pi in tp.GetProperties())
                        {
                            ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                            // The first pass finds the key. A negative key means an explicit-id
                            // insert, so the key column is added with the value -nID. For a
                            // positive key with idOperator set, a DALobject without a DataRow
                            // loads the stored row, so changed columns can be detected.
                            if (ca != null && ca.IsPrimaryKey)
                            {
                                oValue = pi.GetValue(obj);
                                cPK = pi.Name;
                                if (oValue != null)
                                    nID = (long)oValue;
                                if (nID < 0)
                                {
                                    cSQL += ColumnAttribute.GetFieldName(pi.Name, ConnectionProvider) + ",";
                                    cCompPar += "@" + pi.Name + ",";

                                    DbParameter p_Value = fc.CreateParameter();
                                    p_Value.ParameterName = "@" + pi.Name;
                                    p_Value.Value = -nID;
                                    cmd.Parameters.Add(p_Value);
                                    break;
                                }
                                if (objLog != null && objLog.DataRow == null && idOperator > 0 && nID > 0)
                                    objLog.LoadRow(cTable, nID);
                                break;
                            }
                        }
                        // The second pass goes over the non-key columns, shaping each one as an
                        // insert column or as name=@name for an update.
                        foreach (PropertyInfo pi in tp.GetProperties())
                        {
                            ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                            if (ca != null)
                            {
                                oValue = pi.GetValue(obj);
                                if (!ca.IsPrimaryKey)
                                {
                                    // The Users versioning case takes the insert shape even though
                                    // nID is positive. The key is not written, so the database
                                    // assigns a new one.
                                    if (nID <= 0 || ((tp.Name == "Users" && deleteInt == 0 && userId != 0) ))
                                    {
                                        if (oValue == null)
                                            continue;
                                        cSQL += ColumnAttribute.GetFieldName(pi.Name, ConnectionProvider) + ",";
                                        cCompPar += "@" + pi.Name + ",";
                                        // Any inserted column on a DALobject makes the save
                                        // eligible for a change log.
                                        if (objLog != null)
                                            shouldDoChangeLog = true;
                                    }
                                    else
                                    {
                                        // When the stored row is available, unchanged values are
                                        // skipped, so the UPDATE touches only changed columns. A
                                        // change is flagged for logging only when the old value
                                        // was not NULL, so a NULL-to-value change alone does not
                                        // trigger a log.
                                        if (objLog != null && objLog.DataRow != null && idOperator > 0)
                                        {
                                            if (Extender.IsEquals(objLog.DataRow[pi.Name], oValue, pi.PropertyType))
                                                continue;
                                            if (!objLog.DataRow.IsNull(pi.Name))
                                            {
                                                shouldDoChangeLog = true;
                                            }
                                        }
                                        cSQL += ColumnAttribute.GetFieldName(pi.Name, ConnectionProvider) + "=@" + pi.Name + ",";
                                    }
                                    // Parameters, named @PropertyName, are added only for the
                                    // columns kept above.
                                    DbParameter p_Value = fc.CreateParameter();
                                    p_Value.ParameterName = "@" + pi.Name;
                                    p_Value.Value = (oValue == null) ? DBNull.Value : oValue;
                                    cmd.Parameters.Add(p_Value);
                                }
                            }
                        }

                        // When every column was skipped because nothing changed, no statement runs
                        // and no error is raised.
                        if (cSQL.Length > 0)
                        {
                            if (nID <= 0 || (cTable == "Users" && deleteInt == 0 && userId != 0 ) )
                            {
                                cmd.CommandText = "INSERT INTO " + cTable + "(" + cSQL.Substring(0, cSQL.Length - 1)
                                + ") VALUES (" + cCompPar.Substring(0, cCompPar.Length - 1) + ")";
                                // Users versioning: the old row is captured before the insert, for
                                // the change log.
                                if (nID > 0)
                                {
                                    oldValue = Select("SELECT * FROM " + cTable + " WHERE id = " + nID.ToString());
                                }
                                if (nID < 0)
                                { // nID negativo: insere com o id informado (SQL Server)
                                    if (ConnectionProvider.Contains(".SqlClient"))
                                    {
                                        // The explicit key of a negative-id insert needs
                                        // IDENTITY_INSERT on SQL Server. The provider tested here
                                        // is the primary one.
                                        cmd.CommandText = "SET IDENTITY_INSERT " + cTable + " ON;" + cmd.CommandText;
                                    }

                                }
                            }
                            else
                            {
                                // The current row is captured before the UPDATE for the change
                                // log. The query uses a column literally named id.
                                oldValue = Select("SELECT * FROM " + cTable + " WHERE id = " + nID.ToString());
                                cmd.CommandText = "UPDATE " + cTable + " SET " + cSQL.Substring(0, cSQL.Length - 1) + " WHERE " + cPK + "=" + nID.ToString();
                            }
                            // Zero affected rows throws DAL1. With lTry set, ExecuteNoLock
                            // swallows that exception.
                            if (cmd.ExecuteNonQuery() == 0)
                            {
                                throw new Exception("[DAL1] Erro ao salvar o registro");
                            }
                        }
                        // Only an nID of 0 reads the generated key. The Users versioning insert
                        // keeps its old positive nID, so its new key is found later with MAX(ID).
                        if (nID == 0 && cPK != null)
                        {
                            if (ConnectionProvider.Contains(".SqlClient"))
                            {
                                cmd.CommandText = "SELECT @@IDENTITY";
                                nID = Util.GetLong(cmd.ExecuteScalar(), 0);
                            }
                            else if (ConnectionProvider.Contains(".MySqlClient"))
                            {
                                PropertyInfo pi = cmd.GetType().GetProperty("LastInsertedId");
                                if (pi != null)
                                    nID = (long)pi.GetValue(cmd);
                                else
                                    throw new Exception("[DAL2] 'LastInsertedId' não identificado na conexão");

                            }
                            else if (ConnectionProvider.Contains(".SQLite"))
                            {
                                PropertyInfo pi = (cnT ?? cn).GetType().GetProperty("LastInsertRowId");
                                if (pi != null)
                                    nID = (long)pi.GetValue(cnT ?? cn);
                                else
                                    throw new Exception("[DAL3] 'LastInsertRowId' não identificado na conexão");
                            }
                            else
                                throw new Exception("[DAL4] Provider não suportado");

                            SetID = true;
                        }
                    }
                }, lTry);

                // A negative-id insert reports, and writes back, the positive key.
                if (nID < 0)
                {
                    nID *= -1;
                    SetID = true;
                }

                if (shouldDoChangeLog && idOperator > 0 && objLog != null)
                {
                    try
                    {
                        // Versioned Users saves are logged in the block below instead. newValue is
                        // read after the write, so the log compares the old and new rows.
                        if (cTable != "Users" || userId <= 0)
                        {
                            newValue = Select("SELECT * FROM " + cTable + " WHERE id = " + nID.ToString());
                            ChangeLogs.CreateChangeLog(idOperator, cTable, nID, oldValue?.Rows[0], newValue?.Rows[0]);
                        } 

                    }
                    catch (Exception ex)
                    {
                        LogFile.Error(ex);
                        // A change-log failure becomes a DALException after the row has already
                        // been saved.
                        throw new DALException("Erro ao gravar log de alteração: " + ex.Message);
                    }
                }

                // The key is written back as in the other Save. An unsupported key type is logged
                // and thrown as DAL5.
                if (SetID && nID > 0)
                {
                    PropertyInfo pi = tp.GetProperty(cPK);
                    if (pi.PropertyType == typeof(long) || pi.PropertyType == typeof(long?))
                    {
                        pi.SetValue(obj, nID);
                    }
                    else if (pi.PropertyType == typeof(int) || pi.PropertyType == typeof(int?))
                    {
                        pi.SetValue(obj, (int)nID);
                    }
                    else
                    {
                        LogFile.Error(new Exception("[DAL5] Tipo de ID inválido"));
                        throw new Exception("[DAL5] Tipo de ID inválido");
                    }
                }

                // SaveComplete runs whenever the key is positive, which covers updates and
                // explicit-id inserts as well as plain inserts.
                if (nID > 0)
                {
                    bo?.SaveComplete(isPathUpdate, idOperator);
                }

                // Completes a user edit: it retires the old row, moves its dependent records to
                // the new row, and finishes the new user.
                if (tp.Name == "Users" && deleteInt == 0 && userId > 0)
                {


                    user.deleted = true;
                    // The new row's key is taken as the largest id in Users; saveLock keeps other
                    // saves in this process from changing it in between.
                    long newUserId = Util.GetLong(ExecuteScalar("SELECT MAX(ID) FROM Users"), 0);

                    ExecuteNonQuery(@"UPDATE Users SET deleted = 1 where id = @value1",
                     user.id);

                    // The old user's visitor group (isVisitor=1) is read before UserGroups is
                    // re-pointed. It is 0 when there is none.
                    long idGroup = ToArray<long>(@"SELECT idGroup FROM UserGroups WHERE idUser=" + user.id + " AND isVisitor=1").FirstOrDefault();

                    // A single command moves all dependent rows from the old id (@value2) to the
                    // new id (@value1) across these tables.
                    ExecuteNonQuery(@"    UPDATE UserGroups SET idUser = @value1 where idUser = @value2;
                                                UPDATE Cards SET idUser = @value1 where idUser = @value2;
                                                UPDATE UserIdentificationRules SET idUser = @value1 where idUser = @value2;
                                                UPDATE Templates SET idUser = @value1 where idUser = @value2;
                                                UPDATE CreditTypeUsers SET idUser = @value1 where idUser = @value2;
                                                UPDATE UserCredits SET idUser = @value1 where idUser = @value2;
                                                UPDATE UserAccessRules SET idUser = @value1 where idUser = @value2;
                                                UPDATE ParkingSpots SET idUser = @value1 where idUser = @value2;
                                                UPDATE Vehicles SET idUser = @value1 where idUser = @value2;
                                                UPDATE VehicleLocation SET idUser = @value1 where idUser = @value2;", newUserId, user.id);
                    UserGroups.Set(user.id, 0, user.groups, idGroup);
                    // The old id is removed from cidIdentification only when templates exist. Any
                    // failure there is logged and ignored.
                    if (Count<Templates>(true) > 0)
                    {
                        try
                        {
                            BrileDex.Core.Innovatrics.cidIdentification?.RemoveUser(userId);
                        }
                        catch (Exception)
                        {
                            Logger.AddLog("Innovatrics não encontra-se ativo");
                        }
                    }
                    // The new row is reloaded so it can receive the photos from obj and run
                    // SaveComplete. CanDelete is invoked for the old id.
                    Users newUser = Load<Users>(newUserId);
                    if (newUser == null)
                        throw new DALException("Erro ao editar usuário: não foi possível recarregar o registro recém-criado (id " + newUserId + ")");
                    newUser.foto = (obj as Users).foto;
                    newUser.fotoDoc = (obj as Users).fotoDoc;
                    bo.CanDelete(userId,idOperator);
                    newUser.SaveComplete(false, idOperator);
                    newValue = Select("SELECT * FROM " + cTable + " WHERE id = " + newUserId.ToString());
                    // The change log compares the old and new user rows and is recorded under nID,
                    // the old id, which is also what Save returns.
                    ChangeLogs.CreateChangeLog(idOperator, cTable, nID, oldValue?.Rows[0], newValue?.Rows[0]);
                }

                (obj as IDALEnable)?.Refresh();

                // Closes and disposes cnT, including a connection supplied by the caller.
                if (cnT != null)
                {
                    if (cnT.State != ConnectionState.Closed) cnT.Close();
                    cnT.Dispose();
                }
                return (nID);
            }
        }

        /// <summary>
        /// Deletes by key on the primary connection, with optional change logging; IDAL types get
        /// CanDelete first. A user not yet marked deleted is soft-deleted with deleted=1, while one
        /// already marked is removed. Example: the first Delete&lt;Users&gt;(5) hides user 5, and a
        /// second call deletes the row.
        /// </summary>
        public static bool Delete<T>(long id, long idOperator = 0) where T : new()
        {
            DataTable obj = null;
            bool temObjetoSalvo = false;
            Users user = new Users();


            IDAL bo = new T() as IDAL;

            if (bo != null)
            {
                bo.CanDelete(id, idOperator);
            }
            Type tp = typeof(T);
            string cSQL = null;
            T obj2 = new T();
            DALobject bo2 = obj2 as DALobject;
            // With an operator, the stored record is loaded into obj2 first, so its DataRow can
            // show whether there is anything to log.
            if (bo2 != null && bo2.DataRow == null && idOperator > 0)
            {
                Load(id, obj2);
            }
            if (tp.Name == "Users")
            {
                user = Load<Users>(id);
            }
            StringBuilder sXML = new StringBuilder("<campos>\r\n");
            foreach (PropertyInfo pi in tp.GetProperties())
            {
                ColumnAttribute ca = (ColumnAttribute)pi.GetCustomAttribute(typeof(ColumnAttribute));
                if (ca != null)
                {
                    if (ca.IsPrimaryKey)
                    {
                        if (tp.Name == "Users" && user.deleted == false)
                        {
                            cSQL = "UPDATE Users SET deleted=1 where id=" + id.ToString();
                        } 
                        else
                        {
                            cSQL = "DELETE FROM " + tp.Name + " WHERE " + pi.Name + "=" + id.ToString();

                        }

                    }

                    // temObjetoSalvo becomes true when any column of the loaded row is non-null.
                    // Without a loaded row, the loop stops at the first column after the key.
                    if (bo2 != null && bo2.DataRow != null)
                    {
                        if (bo2.DataRow.Table.Columns.Contains(pi.Name) && bo2.DataRow[pi.Name] != DBNull.Value)
                        {
                            temObjetoSalvo = true;
                        }
                    }
                    else if (cSQL != null)
                        break;
                }
            }

            // Takes a snapshot of the row before deletion for the change log. The query uses a
            // column literally named id.
            obj = Select("SELECT * FROM " + tp.Name  +" WHERE id = " + id.ToString());
            if (cSQL != null && Util.GetInt(ExecuteNonQuery(cSQL), 0) == 1)
            {
                (obj2 as IDALEnable)?.Refresh();
                if (temObjetoSalvo && bo2.DataRow != null)
                {
                    sXML.Append("</campos>");
                    try
                    {
                        // The change log receives the old row, with null as the new one, marking a
                        // deletion. A failure here becomes a DALException after the row is already
                        // gone.
                        ChangeLogs.CreateChangeLog(idOperator, tp.Name, id, obj?.Rows[0], null);
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error(ex, "Erro ao registrar exclusão no log de alteração");
                        throw new DALException("Erro ao registrar exclusão no log de alteração: " + ex.Message);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verifica diferença de propriedades em InLineData
        /// </summary>
        public static bool IsEquals(object obj1, object obj2, out string lastProperty)
        {
            // Compares all public properties of two objects of the same runtime type and reports
            // in lastProperty where it stopped. That is "[type]" when the types differ; otherwise
            // it is the property name, with " size" or "[i]" added for long[] mismatches. Example:
            // ids {1,2} against {1,3} returns false with lastProperty "ids[1]".
            lastProperty = "[type]";
            if (obj2.GetType() != obj1.GetType()) return false;

            foreach (PropertyInfo prop in obj1.GetType().GetProperties())
            {
                lastProperty = prop.Name;
                // string, long, int, bool and DateTime are compared directly. Other types must
                // first agree on being null; then long[] is compared element by element and
                // anything else by ToString().
                if (prop.PropertyType == typeof(string))
                {
                    if ((string)prop.GetValue(obj2) != (string)prop.GetValue(obj1))
                        return false;
                }
                else if (prop.PropertyType == typeof(long))
                {
                    if ((long)prop.GetValue(obj2) != (long)prop.GetValue(obj1))
                        return false;
                }
                else if (prop.PropertyType == typeof(int))
                {
                    if ((int)prop.GetValue(obj2) != (int)prop.GetValue(obj1))
                        return false;
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    if ((bool)prop.GetValue(obj2) != (bool)prop.GetValue(obj1))
                        return false;
                }
                else if (prop.PropertyType == typeof(DateTime))
                {
                    if ((DateTime)prop.GetValue(obj2) != (DateTime)prop.GetValue(obj1))
                        return false;
                }
                else
                {
                    // Exactly one null side counts as a difference. When both sides are null, they
                    // count as equal and fall through the checks below.
                    if ((prop.GetValue(obj2) == null) ^ (prop.GetValue(obj1) == null))
                        return false;
                    if (prop.PropertyType == typeof(long[]) && prop.GetValue(obj1) != null)
                    {
                        long[] l1 = prop.GetValue(obj1) as long[];
                        long[] l2 = prop.GetValue(obj2) as long[];
                        if (l1.Length != l2.Length)
                        {
                            lastProperty = lastProperty + " size";
                            return false;
                        }
                        for (int i = 0; i < l1.Length; i++)
                        {
                            if (l1[i] != l2[i])
                            {
                                lastProperty = lastProperty + "[" + i.ToString() + "]";
                                return false;
                            }
                        }
                    }
                    else if (prop.GetValue(obj2) != null && prop.GetValue(obj1) != null)
                    {
                        if (prop.GetValue(obj2).ToString() != prop.GetValue(obj1).ToString())
                            return false;
                    }
                    else if ((prop.GetValue(obj2) != null || prop.GetValue(obj1) != null))
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Indica se a conexão atual é SQLite
        /// </summary>
        public static bool IsSQLite
        {
            get
            {
                // The three provider tests read ConnectionProvider, so Configure must have run
                // first. They test substrings of the invariant name; System.Data.SQLite, for
                // example, contains .SQLite.
                return ConnectionProvider.Contains(".SQLite"); ;
            }
        }

        /// <summary>
        /// Indica se a conexão atual é MySQL
        /// </summary>
        public static bool IsMySql
        {
            get
            {
                return ConnectionProvider.Contains(".MySqlClient"); ;
            }
        }

        /// <summary>
        /// Indica se a conexão atual é MsSQL
        /// </summary>
        public static bool IsMsSql
        {
            get
            {
                return ConnectionProvider.Contains(".SqlClient"); ;
            }
        }

        public static int Versao { get; private set; }

        public static bool IsSQLiteDB(this DbConnection db)
        {
            // DbConnection.ToString returns the connection's type name, for example
            // System.Data.SQLite.SQLiteConnection. These tests therefore describe the given
            // connection rather than the primary one.
            return db.ToString().Contains(".SQLite");

        }

        public static bool IsMySqlDB(this DbConnection db)
        {
            return db.ToString().Contains(".MySqlClient");

        }

        public static bool IsMsSqlDB(this DbConnection db)
        {
            return db.ToString().Contains(".SqlClient");

        }

        public static string CurrentProvider
        {
            get
            {
                return ConnectionProvider;
            }
        }

        /// <summary>
        /// SQL tracing is written only when logDetail is true.
        /// </summary>
        static void AddLog(string info)
        {
            if (logDetail)
                Logger.AddLogDetail(info);
        }

        /// <summary>
        /// Executa o SQL passado em uma nova conexão com os parâmetros informados
        /// </summary>
        /// <param name="providerName">Provedor do banco</param>
        /// <param name="connectionString">Deveria ser criado no <code>GenerateProviderConnection(...)</code></param>
        /// <param name="sql">Sintaxe SQL a ser Testada</param>
        /// <returns>Valor escalar retornado, ou <code>-1</code> em caso de erro</returns>
        public static long ExecuteNonQueryTest(string providerName, string connectionString, string sql)
        {
            // Runs sql on a temporary connection built from the given provider and connection
            // string, independent of the primary configuration. Convert.ToInt64 maps a null
            // result, meaning no rows, to 0. A DBNull value or any other error is logged and
            // yields -1.
            long retorno = -1;

            try
            {
                GetNewConnection(providerName, connectionString, out DbConnection cn, out DbProviderFactory fc);

                // Create and open the connection in a using block. This
                // ensures that all resources will be closed and disposed
                // when the code exits.
                using (cn)
                {
                    // Create the Command and Parameter objects.
                    using (DbCommand command = fc.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.Connection = cn;

                        retorno = Convert.ToInt64(command.ExecuteScalar());
                    }
                }

                return retorno;
            }
            catch (Exception ex)
            {
                LogFile.Error (ex);
                return retorno;
            }

        }

        /// <summary>
        /// Executa comando SQL. Ignora Connection and Transaction
        /// </summary>
        /// <param name="db">Connection and Transaction: use null para usar a conexão primária </param>
        /// <param name="commandTimeout"></param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        /// <returns></returns>
        public static int ExecuteNonQuery2(DbConnection db, int commandTimeout, string cSQL, params object[] values)
        {
            // A null db means the primary connection, run under ExecuteLock. Otherwise the given
            // connection is used.
            if (db == null)
                return ExecuteNonQuery(commandTimeout, cSQL, values);
            else
                return ExecuteNonQuery(db, commandTimeout, cSQL, values);
        }

        /// <summary>
        /// Executa comando SQL. Ignora Connection and Transaction
        /// </summary>
        /// <param name="db">Connection and Transaction: use null para usar a conexão primária </param>
        /// <param name="cSQL">Comando SQL</param>
        /// <param name="values">Valores sobrepostos no SQL (prioridade: id nome DEC) O número  de @valueN tem que coincidir </param>
        /// <returns></returns>
        public static int ExecuteNonQuery2(DbConnection db, string cSQL, params object[] values)
        {
            // Same routing as the overload above, with the default 30-second timeout.
            if (db == null)
                return ExecuteNonQuery(cSQL, values);
            else
                return ExecuteNonQuery(db, cSQL, values);
        }

        /// <summary>
        /// Executa comando SQL. Ignora Connection and Transaction
        /// </summary>
        /// <param name="dbc">Conexão DB</param>
        /// <param name="commandTimeout"></param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection dbc, int commandTimeout, string cSQL, params object[] values)
        {
            // Connections passed here are used as they are. DbCommand.ExecuteNonQuery needs them
            // to be open already.
            if (dbc == null)  // Evidenciar a utilização incorreta
                throw new Exception("dbc passado nunca pode ser null, use o método ExecuteNonQuery2");
            int r = 0;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteNonQuery: " + cSQL);
            dbc.Execute((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(commandTimeout, fc, cn, cSQL, values))
                {
                    r = cmd.ExecuteNonQuery();
                }
            });
            AddLog("SQL ExecuteNonQuery result: " + r);
            return r;
        }

        /// <summary>
        /// Builds a SQLite group_concat expression. Example: ("name", ";") gives group_concat(name,
        /// ';').
        /// </summary>
        public static string groupConcatSQLite(string columnName,  string separator = ",")
        {
            return "group_concat(" + columnName + ", '" + separator + "')";
        }

        public static string groupConcatMySQL(string columnName, string separator = ",", bool disctinct = false)
        {
            // MySQL form with an optional DISTINCT, for example group_concat(distinct name
            // separator ',').
            return "group_concat(" + (disctinct?"distinct ":"") + columnName + " separator '" + separator + "')";
        }

        public static string groupConcatMsSQL(string column , string table , string where, string separator = ",")
        {
            // Values are joined with FOR XML PATH, and STUFF removes the first character. Example:
            // separator "," over a and b gives ",a,b" and then "a,b"; with "; " only the ";" is
            // removed, leaving " a; b".
            return "STUFF((SELECT '" + separator + "' +" + column + " FROM " + table + " WHERE " + where + " FOR XML PATH('')), 1, 1, '')";
        }

        /// <summary>
        /// Executa comando SQL
        /// </summary>
        /// <param name="dbc">Conexão DB</param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection dbc, string cSQL, params object[] values)
        {
            if (dbc == null)  // Evidenciar a utilização incorreta
                throw new Exception("dbc passado nunca pode ser null, use o método ExecuteNonQuery2");
            int r = 0;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteNonQuery: " + cSQL);
            dbc.Execute((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    r = cmd.ExecuteNonQuery();
                }
            });
            AddLog("SQL ExecuteNonQuery result: " + r);
            return r;
        }

        /// <summary>
        /// Executa comando SQL (com controle de timeout)
        /// </summary>
        /// <param name="commandTimeout"></param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        public static int ExecuteNonQuery(int commandTimeout, string cSQL, params object[] values)
        {
            int r = 0;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteNonQuery: " + cSQL);
            // Runs on the primary connection under ExecuteLock. The result is the provider's
            // affected-row count.
            ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(commandTimeout, fc, cn, cSQL, values))
                {
                    r = cmd.ExecuteNonQuery();
                }
            });
            AddLog("SQL Result: " + r);
            return r;
        }

        /// <summary>
        /// Executa comando SQL
        /// </summary>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        public static int ExecuteNonQuery(string cSQL, params object[] values)
        {
            int r = 0;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteNonQuery: " + cSQL);
            ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                r = cmd.ExecuteNonQuery();
                }
            });
            AddLog("SQL Result: " + r);
            return r;
        }

        /// <summary>
        /// Executa comando SQL e retorna um valor escalar
        /// </summary>
        /// <param name="dbc">Conexão paralela ou null para utilizar a conexão primária</param>
        /// <param name="cSQL">SQL com <c>@valueN</c> onde N em [1..N]</param>
        /// <param name="values">Valores em [value1..valueN]</param>
        /// <returns></returns>
        public static object ExecuteScalar(DbConnection dbc, string cSQL, params object[] values)
        {
            // A null connection routes to the primary connection under ExecuteLock. A non-null
            // connection must already be open.
            if (dbc == null)
                return ExecuteScalar(cSQL, values);

            object r = null;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteScalar: " + cSQL);
            dbc.Execute((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    r = cmd.ExecuteScalar();
                }
            });
            AddLog("SQL ExecuteScalar result: " + r);
            return r;
        }

        /// <summary>
        /// Configura para a conexão primária
        /// </summary>
        /// <param name="cn">Connection String</param>
        /// <param name="pv">Provedor DB</param>
        public static void Configure(string cn, string pv)
        {
            // Must be called before any primary-connection call. ConnectionString feeds
            // CreateConnection and the connection properties, and ConnectionProvider selects the
            // factory and drives every IsSQLite, IsMySql and IsMsSql test.
            ConnectionString = cn;
            ConnectionProvider = pv;
        }

        /// <summary>
        /// Inicia uma nova conexão e transação separada
        /// </summary>
        /// <param name="dbc">DbConnection Iniciado com a string de conexão e provedor passado</param>
        /// <param name="transaction">Transação de DbConnection </param>
        public static void BeginNewConnectionTransactioned(out DbConnection dbc, out DbTransaction transaction)
        {
            // Opens a connection outside the per-call pattern, together with a transaction. The
            // caller owns both and must commit or roll back and then dispose them.
            DbProviderFactory dbf = DbProviderFactories.GetFactory(ConnectionProvider);
            dbc = dbf.CreateConnection();
            dbc.ConnectionString = ConnectionString;
            dbc.Open();
            transaction = dbc.BeginTransaction();
        }

        /// <summary>
        /// Cria conexão DB a partir de <code>Provedor</code> e <code>Connection String</code>
        /// </summary>
        /// <param name="dbf">Provedor de DB</param>
        /// <returns></returns>
        public static DbConnection CreateConnection(out DbProviderFactory dbf)
        {
            // Returns an opened connection that the caller must dispose; ExecuteNoLock and
            // ExecuteReader wrap it in using.
            dbf = DbProviderFactories.GetFactory(ConnectionProvider);
            DbConnection dbc = dbf.CreateConnection();
            dbc.ConnectionString = ConnectionString;
            if (!IsMySql)
                dbc.Open();
            else
            {
                // On MySQL only, a failed Open triggers recovery. The connection is closed and
                // disposed, all MySQL connection pools are cleared, and
                // KillMySQLConnections.KillConnections runs, each step ignoring its own errors.
                // After one second, Open is tried once more, and a second failure propagates.
                try
                {
                    dbc.Open();
                }
                catch (Exception)
                {
                    try
                    {
                        dbc.Close();

                    }
                    catch { }
                    try
                    {
                        dbc.Dispose();

                    }
                    catch { }
                    try
                    {
                        MySql.Data.MySqlClient.MySqlConnection.ClearAllPools();
                        KillMySQLConnections.KillConnections(null);
                    }
                    catch { }
                    Thread.Sleep(1000);
                    dbc.Open();
                }
            }
            return dbc;
        }

        internal static SQLiteConnection SQLiteConnection
        {
            get
            {
                // Each of these properties returns a new, unopened connection built from the
                // primary connection string. The caller opens and disposes it.
                return new SQLiteConnection(ConnectionString);
            }
        }
        internal static MySqlConnection MySQLConnection
        {
            get
            {
                return new MySqlConnection(ConnectionString);
            }
        }
        internal static SqlConnection MsSqlConnection
        {
            get
            {
                return new SqlConnection(ConnectionString);
            }
        }

        /// <summary>
        /// Abre um bloqueio de banco de dados (usado para SQLite)
        /// </summary>
        /// <param name="action">Procedimento a ser executado em bloqueio</param>
        /// <param name="lTry">Ignora exception</param>
        public static void ExecuteLock(Action<DbConnection, DbProviderFactory> action, bool lTry = false)
        {
            // SQLite work is serialized on lockObj. The other providers run without this lock.
            if (IsSQLite == true)
            {
                lock (lockObj)
                {
                    ExecuteNoLock(action, lTry);
                }
            }
            else
                ExecuteNoLock(action, lTry);
        }

        /// <summary>
        /// Executa um método com a <code>DbConnection</code> aberta. (SQLite ou qualquer um o suporte Lock é utilizar ExecuteLock)
        /// </summary>
        /// <param name="action">Método a ser executado</param>
        /// <param name="lTry">Não gera exception, permite isolar o erro, o erro é guardado em <code>lastError</code></param>
        private static void ExecuteNoLock(Action<DbConnection, DbProviderFactory> action, bool lTry = false)
        {

            // Each call opens a new connection and disposes it when the action returns, so nothing
            // stays open between calls.
            lastError = null;
            try
            {
                using (DbConnection dbc = CreateConnection(out DbProviderFactory fc))
                {
                    action(dbc, fc);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with their stack trace and then rethrown unless lTry is set,
                // in which case lastError is the only record.
                lastError = ex;
                BrileDex.iDSecure.Tools.Logger.AddLog("Erro ao abrir banco de dados: " + lastError.Message + " " + lastError.StackTrace);
                if (!lTry)
                    throw ex;
            }

            if (lastError != null && lTry == false)
            {
                BrileDex.iDSecure.Tools.Logger.AddLog("EX: " + lastError?.Message + " " + lastError?.StackTrace);
                throw lastError;
            }
        }

        /// <summary>
        /// Executa consulta SQL <code>cSQL</code> com limite e deslocamento
        /// </summary>
        public static IEnumerator<T> ExecuteReader<T>(int limit, int offset, string cSQL, params object[] values) where T : IDataReaderItem<T>, new()
        {
            // Appends the paging suffix and returns the enumerator from the other overload.
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            return ExecuteReader<T>(cSQL, values);
        }
        public static IEnumerator<T> ExecuteReader<T>(string cSQL, params object[] values) where T : IDataReaderItem<T>, new()
        {
            // This is an iterator: nothing runs, not even opening the connection, until the first
            // MoveNext. The connection stays open until enumeration ends or the enumerator is
            // disposed. It does not go through ExecuteLock.
            AddLog("SQL ExecuteReader: " + cSQL);
            using (DbConnection dbc = CreateConnection(out DbProviderFactory fc))
            {
                using (DbCommand cmd = CreateCommand(30, fc, dbc, cSQL, values))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T obj = new T();
                        // Each row creates a new T and yields what ReaderItem builds from the
                        // current reader position.
                        yield return obj.ReaderItem(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Retorna o dateTimeFormat com base no DB que está usando
        /// </summary>
        /// <returns></returns>
        public static string ReturnDateTimeFormat()
        {
            // SQL Server gets yyyyMMdd HH:mm:ss, an unseparated date format it reads the same way
            // under any language setting. Other providers get yyyy-MM-dd HH:mm:ss.
            if (IsMsSql)
                return "yyyyMMdd HH:mm:ss";
            else
                return "yyyy-MM-dd HH:mm:ss";
        }

        /// <summary>
        /// Returns only the paging suffix to append to sqlOrig. It is empty when limit &lt;= 0 or
        /// when the dbMSSql2008 setting is on, in which case callers page in memory.
        /// </summary>
        public static string ReturnLimitOffSetScript(string sqlOrig, int limit, int offset)
        {
            string cSQL2 = "";

            bool deveriaSelecionarLimitOffSet = Convert.ToBoolean(Config.Values[Parameters.dbMSSql2008, false]);

            if (limit > 0 && !deveriaSelecionarLimitOffSet)
            {
                if (IsMsSql)
                {
                    // SQL Server OFFSET ... FETCH needs an ORDER BY, so ORDER BY 1 is added when
                    // the text has none. Example: limit 10 and offset 20 without ORDER BY give "
                    // ORDER BY 1 OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY ". The test searches the
                    // whole text, so an ORDER BY inside a subquery also counts.
                    if (sqlOrig.ToUpper().Contains("ORDER BY"))
                        cSQL2 += " OFFSET " + offset.ToString() + " ROWS FETCH NEXT " + limit.ToString() + " ROWS ONLY ";
                    else
                        // SQL Server exige ORDER BY para usar OFFSET
                        cSQL2 += " ORDER BY 1 OFFSET " + offset.ToString() + " ROWS FETCH NEXT " + limit.ToString() + " ROWS ONLY ";
                        
                }
                else
                {
                    // Other providers: limit 10 and offset 20 give " LIMIT 10 OFFSET 20", while
                    // offset 0 leaves just " LIMIT 10".
                    cSQL2 += " LIMIT " + limit.ToString();
                    if (offset > 0)
                        cSQL2 += " OFFSET " + offset.ToString();
                }
            }

            return cSQL2;

        }
        /// <summary>
        /// Pages through the primary connection by appending the suffix to the query.
        /// </summary>
        public static DataTable Select(int limit, int offset, string sql, params object[] values)
        {
            sql += ReturnLimitOffSetScript(sql, limit, offset);

            return DAL.Select(sql, values);
        }

        /// <summary>
        /// Executa consulta SQL <code>cSQL</code> com <code>ExecuteNoLock</code> provendo controle de timeout
        /// </summary>
        public static DataTable Select(int commandTimeout, string cSQL, params object[] values)
        {
            DataSet ds = new DataSet();
            AddLog("SQL Select: " + cSQL);
            // Runs through ExecuteNoLock, so reads on a primary SQLite database are not serialized
            // with locked writes.
            ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
            {
                IDbDataAdapter da = fc.CreateDataAdapter();

                using (DbCommand cmd = CreateCommand(commandTimeout, fc, cn, cSQL, values))
                {

                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            });
            AddLog("SQL Select rows: " + ds.Tables[0].Rows.Count);
            return ds.Tables[0];
        }

        /// <summary>
        /// Executa consulta SQL <code>cSQL</code> com <code>ExecuteNoLock</code>
        /// </summary>
        public static DataTable Select(string cSQL, params object[] values)
        {
            DataSet ds = new DataSet();
            AddLog("SQL Select: " + cSQL);
            ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
            {
                IDbDataAdapter da = fc.CreateDataAdapter();

                // When the MySQL factory provides no data adapter, a MySqlDataAdapter is created
                // directly.
                if(da == null && IsMySql)
                {
                    da = new MySqlDataAdapter();
                }


                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            });
            // Only the first result set is returned.
            AddLog("SQL Select rows: " + ds.Tables[0].Rows.Count);
            return ds.Tables[0];
        }

        public static DataSet Fill(int limit, int offset, int connectionTimeout, string cSQL, params object[] values)
        {
            // The suffix is appended to the whole text, so when there are several statements it
            // applies to the last one.
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            return Fill(connectionTimeout, cSQL, values);
        }

        public static DataSet Fill(int limit, int offset, string cSQL, params object[] values)
        {
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            return Fill(cSQL, values);
        }

        public static DataSet Fill(string cSQL, params object[] values)
        {
            // Fill keeps every result set in the DataSet, one table per statement that returns
            // rows.
            DataSet ds = new DataSet();
            AddLog("SQL Fill: " + cSQL);
            ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
            {
                IDbDataAdapter da = fc.CreateDataAdapter();
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            });
            AddLog("SQL Fill tables: " + ds.Tables.Count);
            return ds;
        }

        public static DataSet Fill(int connectionTimeout, string cSQL, params object[] values)
        {
            DataSet ds = new DataSet();
            AddLog("SQL Fill: " + cSQL);
            ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
            {
                IDbDataAdapter da = fc.CreateDataAdapter();
                using (DbCommand cmd = CreateCommand(connectionTimeout, fc, cn, cSQL, values))
                {
                    da.SelectCommand = cmd;
                    da.Fill(ds);
                }
            });
            AddLog("SQL Fill tables: " + ds.Tables.Count);
            return ds;
        }

        /// <summary>
        /// Procedimento usado para testar uma nova conexão
        /// </summary>
        /// <param name="providerName">Provedor de DB do SGBD</param>
        /// <param name="connectionString">String de conexão SGBD</param>
        /// <param name="dbc">Newly Connecton do SGBD</param>
        /// <param name="dbf">Provedor de DB do SGBD</param>
        public static void GetNewConnection(string providerName, string connectionString, out DbConnection dbc, out DbProviderFactory dbf)
        {
            // Returns an opened connection for an arbitrary provider and connection string. The
            // caller disposes it.
            dbf = DbProviderFactories.GetFactory(providerName);
            dbc = dbf.CreateConnection();
            dbc.ConnectionString = connectionString;
            dbc.Open();
        }

        /// <summary>
        /// Executa um comando SQL ignorando exceptions. Chamar apenas para calas determinados onde qualquer retorno serão suficientes ou não importam
        /// </summary>
        /// <param name="cSQL">Instrução SQL</param>
        /// <param name="values">Bind de valores</param>
        /// <returns>Se Executou sem erro retorna <c>true</c> (sem indicativo se foi executando comando executado com sucesso)</returns>
        public static bool TryExecute(string cSQL, params object[] values)
        {
            // Runs a statement and reports only whether it threw. True means no exception was
            // raised, not that rows were affected.
            int r;
            try
            {
                DataSet ds = new DataSet();
                AddLog("SQL TryExecute: " + cSQL);
                r = 0;
                // Text starting with "SELECT " runs without the SQLite lock, and everything else
                // goes through ExecuteLock. Both use ExecuteNonQuery, whose count is only logged.
                if (cSQL.StartsWith("SELECT ", StringComparison.InvariantCulture))
                {
                    ExecuteNoLock((DbConnection cn, DbProviderFactory fc) =>
                    {
                        using (DbCommand dbc = CreateCommand(30, fc, cn, cSQL, values))
                        {
                            r = dbc.ExecuteNonQuery();
                        }
                    },
                    false);
                }
                else
                {
                    ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
                    {
                        using (DbCommand dbc = CreateCommand(30, fc, cn, cSQL, values))
                        {
                            r = dbc.ExecuteNonQuery();
                        }
                    },
                    false);
                }
                AddLog("SQL Result: " + r);
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged together with the SQL text and converted to false.
                LogFile.Error(ex);
                BrileDex.iDSecure.Tools.Logger.AddLog(new Exception("ERRO: " + cSQL, ex), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }


        public static object ExecuteScalar(int limit, int offset, string cSQL, params object[] values)
        {
            // Pages the query before taking the scalar.
            cSQL += ReturnLimitOffSetScript(cSQL, limit, offset);
            return DAL.ExecuteScalar(cSQL, values);
        }

        /// <summary>
        /// Executa um comando SQL e retorna o valor escalar
        /// </summary>
        /// <param name="cSQL">Instrução SQL</param>
        /// <param name="values">Bind de valores</param>
        /// <returns>O valor escalar do SQL passado</returns>
        public static object ExecuteScalar(string cSQL, params object[] values)
        {
            // Returns the first column of the first row. ADO.NET gives null when there are no rows
            // and DBNull for a SQL NULL.
            object r = null;
            DataSet ds = new DataSet();
            AddLog("SQL ExecuteScalar: " + cSQL);
            ExecuteLock((DbConnection cn, DbProviderFactory fc) =>
            {
                using (DbCommand cmd = CreateCommand(30, fc, cn, cSQL, values))
                {
                    r = cmd.ExecuteScalar();
                }

            });
            AddLog("SQL Result: " + r);
            return r;
        }

        public static DbCommand CreateCommand(int commandTimeout, DbProviderFactory fc, DbConnection cn, string cSQL, params object[] values)
        {
            DbCommand cmd = fc.CreateCommand();

            if (IsSQLite && cSQL.StartsWith("DELETE "))
                cSQL = "PRAGMA foreign_keys = ON;\r\n" + cSQL ;

            cmd.CommandText = cSQL;
            cmd.Connection = cn;
            cmd.CommandTimeout = commandTimeout;
            // Values are bound only when the text contains '@' and values is not null. Every value
            // is bound, whether or not its placeholder appears.
            if (cSQL.Contains("@") && values != null)
            {
                int i = 1;
                foreach (object obj in values)
                {
                    DbParameter p_Value = fc.CreateParameter();
                    p_Value.ParameterName = "@value" + (i++).ToString();
                    p_Value.Value = obj == null ? DBNull.Value : obj;
                    cmd.Parameters.Add(p_Value);
                }
            }
            return cmd;

        }

        /// <summary>
        /// Gerar <code>ProviderName</code>, <code>ConnectionString</code>
        /// </summary>
        /// <param name="cType"><code>sqlite</code> Para criar conexões SQLLite, <code>mysql</code> Para criar conexões MySQL, <code>ms-sql</code> ou <code>mssql</code> para MS-SQL <code>System.Data.SqlClient</code></param>
        /// <param name="cPath"><c>DB Path</c>, ou nomeDB, IP servidor, IP/nomeDB, SQLite: <i>necessario informar a pasta com o arquivo .sqlite a ser utilizado pela aplicação </i></param>
        /// <param name="cServer"><c>DB Server</c>, ou localhost, SQLite: <i>desconsiderado, utilizar na propriedade cPath a localização completa do arquivo</i></param>
        /// <param name="cDatabase"><c>DB name</c> ou nome arquivo, SQLite: <i>desconsidedardo</i></param>
        /// <param name="cUser"><c>DB name</c> ou username, SQLite: <i>desconsidedardo</i></param>
        /// <param name="cPassword">SQLite: <i>desconsidedardo</i></param>
        /// <param name="cParameters"><c>DB other parameters</c>, SQLite: <i>Use cPath</i>, MySQL: <i>default is <c>ssl-mode = none</c></i>, MS-SQL: <i>desconsiderado</i></param>
        /// <param name="cPort"><c>DB Port</c>, SQLite e MS-SQL: <i>desconsiderado</i>, MySQL: <i>Usa porta DB Port</i></param>
        /// <returns><c>true</c> se o tipo de banco for suportado</returns>
        public static bool GenerateProviderConnection(
                                string cType,
                                string cPath,
                                string cServer,
                                string cDatabase,
                                string cUser,
                                string cPassword,
                                string cParameters,
                                string cPort, out string pv, out string cn)
        {
            // Translates connection settings into a provider invariant name (pv) and a connection
            // string (cn) for Configure. cType must be exactly sqlite, mysql, ms-sql or mssql;
            // otherwise the method returns false with both outputs empty.
            pv = "";
            cn = "";

            if (cType == "sqlite")
            {
                pv = "System.Data.SQLite";

                if (string.IsNullOrEmpty(cParameters))
                    cParameters = "Version=3";

                // SQLite uses only cPath and cParameters. Example: cPath app.sqlite with no
                // parameters gives Data Source=app.sqlite;Version=3.
                cn = string.Format("Data Source={0};{1}", cPath, cParameters);

                return true;
            }

            if (cType == "mysql")
            {
                pv = "MySql.Data.MySqlClient";
                if (string.IsNullOrEmpty(cParameters))
                    cParameters = "SslMode=none";
                // These options are always appended after the caller's or the default parameters:
                // a 60-second connect timeout, pooling with up to 200 connections, and conversion
                // of zero dates.
                cParameters += ";Connect Timeout=60;Pooling=true;Max Pool Size=200;convert zero datetime=True";

                // Placeholder {5} is the port and {4} the parameters, so the parameter string ends
                // the connection string.
                cn = string.Format(@"server={0};database={1};user id={2};Pwd={3};Port={5};" +
                "persistsecurityinfo=True;AllowUserVariables=True;CheckParameters=true;{4}", cServer, cDatabase, cUser, cPassword, cParameters, cPort);

                return true;
            }

            if (cType == "ms-sql" || cType == "mssql")
            {
                pv = "System.Data.SqlClient";

                // SQL Server ignores cPath, cParameters and cPort. Encrypt and
                // TrustServerCertificate both take the value of Config.EncryptSqlServer.
                cn = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};Persist Security Info=True;Encrypt={4};TrustServerCertificate={4}", cServer, cDatabase, cUser, cPassword, Config.EncryptSqlServer);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Completes a SQL fragment that ends with a condition prefix, using an id list from the
        /// current web request's query string. When the list is absent, it removes the dangling
        /// condition instead.
        /// </summary>
        public static string CreateFilteredSqlFromUrlParamWithWhere(string cSql, string urlParam, string colName, string tableShortName)
        {
            // WebOperationContext.Current is set only inside a WCF web request.
            string urlParamValue = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters[urlParam];

            if (urlParamValue != null && urlParamValue != "undefined" && urlParamValue.Length >= 1)
            {
                // Only entries that parse as long survive. Example: "3, x, 7" with colName idGroup
                // and tableShortName g appends " g.idGroup in (3,7)".
                string ids = string.Join(",", urlParamValue.Split(',').Select(s => s.Trim()).Where(s => long.TryParse(s, out long _)));
                if (ids.Length > 0)
                    return cSql + " " + tableShortName + "." + colName + " in (" + ids + ")";
            }

            // parâmetro opcional não informado: remove a condição concatenada
            if (cSql.Contains("AND"))
            {
                // Cuts the text at the first "AND" anywhere in the string, matched
                // case-sensitively. Example: "WHERE g.deleted=0 AND" becomes "WHERE g.deleted=0 ".
                return cSql.Substring(0, cSql.IndexOf("AND"));
            }
            else
            {
                return cSql;
            }
        }

        /// <summary>
        /// Wraps field in nested REPLACE calls that turn each listed lowercase accented letter into
        /// its uppercase form, then in UPPER for the ASCII letters. This gives SQLite a result
        /// comparable with .NET ToUpper. Example: a column holding josé yields JOSÉ.
        /// </summary>
        public static string PrepareComparatorSQLite(string field)
        {
            Dictionary<char, char> iso8859 = new Dictionary<char, char>();
            iso8859.Add('á', 'Á');
            iso8859.Add('é', 'É');
            iso8859.Add('í', 'Í');
            iso8859.Add('ó', 'Ó');
            iso8859.Add('ú', 'Ú');
            iso8859.Add('ü', 'Ü');

            iso8859.Add('è', 'È');
            iso8859.Add('ì', 'Ì');
            iso8859.Add('ò', 'Ò');
            iso8859.Add('ù', 'Ù');

            iso8859.Add('â', 'Â');
            iso8859.Add('ç', 'Ç');
            iso8859.Add('ê', 'Ê');
            iso8859.Add('î', 'Î');
            iso8859.Add('ô', 'Ô');
            iso8859.Add('û', 'Û');

            iso8859.Add('ã', 'Ã');
            iso8859.Add('ñ', 'Ñ');
            iso8859.Add('õ', 'Õ');

            iso8859.Add('ä', 'Ä');
            iso8859.Add('ë', 'Ë');
            iso8859.Add('ï', 'Ï');
            iso8859.Add('ö', 'Ö');


            string result2 = string.Format("REPLACE({0}, '{1}', '{2}')", field, 'ý', 'Ý');

            // Each pass wraps the previous expression, so the output nests one REPLACE per letter.
            // The replacements are independent, so the dictionary's order does not change the
            // result.
            foreach(KeyValuePair<char,char> kp in iso8859)
                result2 = string.Format("REPLACE({0}, '{1}', '{2}')", result2, kp.Key, kp.Value);


            return string.Format("UPPER({0})", result2);
        }
        /// <summary>
        /// Returns a current-time expression for the primary provider: NOW() on MySQL,
        /// DATETIME('NOW', 'LOCALTIME') on SQLite (local time rather than SQLite's default UTC),
        /// and GETDATE() otherwise.
        /// </summary>
        public static string GetCurrentDateByDB()
        {
            if (IsMySql)
                return " NOW() ";
            else
                if (IsSQLite)
                return  " DATETIME('NOW', 'LOCALTIME') ";
            else
                return " GETDATE() ";
        }

        /// <summary>
        /// Turns on the AddLog SQL tracing.
        /// </summary>
        public static bool logDetail = false;

        /// <summary>
        /// Lock object used by ExecuteLock on SQLite. It is separate from saveLock.
        /// </summary>
        private static object lockObj = new object();
        /// <summary>
        /// Set only through Configure, together with ConnectionProvider.
        /// </summary>
        private static string ConnectionString;
        private static string ConnectionProvider;
    }
}
