/*
 * Maps C# properties to SQL column definitions through attributes: a class is marked with
 * TableAttribute and its properties with ColumnAttribute, and CreateField turns one property plus
 * a provider name into a column clause for a CREATE TABLE statement. CreateField first works out
 * the attribute's missing details from the property (Nullable unwrapping, column type, name) and
 * writes them back into the attribute, then GetColumnString assembles the text. GetFieldName
 * supplies the quoted column name and can also be called on its own. Provider-specific choices
 * depend on whether the provider or connection type name contains ".SqlClient" or ".MySqlClient";
 * anything else takes the last branch.
 */
using BrileDex.Core.Resources;
using System;
using System.Data.Common;
using System.Reflection;

namespace BrileDex.iDSecure.db {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class TableAttribute : Attribute {
        public string Name { get; set; }
        public string ConstraintMySQL { get; set; }
    }
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class ColumnAttribute : Attribute {
        /// <summary>
        /// Defaults: type inferred later from the property type, NOT NULL, size 50 (used only for
        /// VARCHAR), no DEFAULT clause.
        /// </summary>
        public ColumnAttribute() {
            Type = ColumnTypes.auto;
            IsNull = false;
            Size = 50;
            DefaultValue = null;
        }
        public ColumnAttribute(int size) {
            Type = ColumnTypes.auto;
            IsNull = false;
            Size = size;
            DefaultValue = null;
        }
        public ColumnAttribute(ColumnTypes type, int size = 50) {
            Type = type;
            IsNull = false;
            Size = size;
            DefaultValue = null;
        }
        public string Name { get; set; }
        public bool IsNull { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public string DefaultValue { get; set; }
        public ColumnTypes Type { get; private set; }
        public int Size { get; private set; }

        /// <summary>
        /// Resolves this attribute's own Type, IsNull and Name in place, so the first call changes
        /// the instance and later calls see the resolved values. IsNull is only ever raised to true
        /// here, never cleared, so an explicit IsNull = true on a non-nullable property is kept.
        /// </summary>
        internal string CreateField(PropertyInfo pi, string cnProvider, DbConnection db = null) {
            Type objType = pi.PropertyType;
            if (objType.IsGenericType) {
                Type tpNullable = Nullable.GetUnderlyingType(objType);
                if (tpNullable != null) {
                    objType = tpNullable;
                    // A Nullable<T> property gives a NULL column unless it is the primary key; for
                    // example, long? id with IsPrimaryKey stays NOT NULL.
                    IsNull = !IsPrimaryKey;
                }
            }
            // Only an auto type is inferred. A property type not listed here leaves Type as auto,
            // which has no case in GetColumnString, so the clause gets no SQL type.
            if (Type == ColumnTypes.auto) {
                if (objType == typeof(int)) {
                    Type = ColumnTypes.integer;
                } else if (objType == typeof(long)) {
                    Type = ColumnTypes.bigint;
                } else if (objType == typeof(double) || objType == typeof(decimal)) {
                    Type = ColumnTypes.valor;
                } else if (objType == typeof(string)) {
                    Type = ColumnTypes.varchar;
                } else if (objType == typeof(DateTime)) {
                    Type = ColumnTypes.datetime;
                } else if (objType == typeof(TimeSpan)) {
                    Type = ColumnTypes.time;
                } else if (objType == typeof(bool)) {
                    Type = ColumnTypes.bit;
                } else if (objType == typeof(Guid)) {
                    Type = ColumnTypes.guid;
                }
            }
            // String-like columns are always nullable, overriding both the constructor default and
            // any IsNull = false set on the attribute.
            if (Type == ColumnTypes.varchar || Type == ColumnTypes.text) {
                IsNull = true;
            }
            if (Name == null) {
                Name = pi.Name;
            }
            return GetColumnString(Type, Size, IsNull, IsPrimaryKey, IsIdentity, cnProvider, db);
        }

        /// <summary>
        /// With a live connection the choice follows the connection's runtime type name. An
        /// in-memory SQLite connection string, or no connection, falls back to the provider string.
        /// Example: "id" becomes `id` for a MySqlClient type and [id] for SqlClient or anything
        /// else.
        /// </summary>
        public static string GetFieldName(string cName, string cnProvider, DbConnection db = null) {
            if (db != null && !db.ConnectionString.Contains("Data Source=:memory:")) {
                if (db.GetType().FullName.Contains(".SqlClient")) {
                    return string.Format("[{0}]", cName);
                } else if (db.GetType().FullName.Contains(".MySqlClient")) {
                    return string.Format("`{0}`", cName);
                } else {
                    return string.Format("[{0}]", cName);
                }
            } else {
                if (cnProvider.Contains(".SqlClient")) {
                    return string.Format("[{0}]", cName);
                } else if (cnProvider.Contains(".MySqlClient")) {
                    return string.Format("`{0}`", cName);
                } else {
                    return string.Format("[{0}]", cName);
                }
            }
        }

        /// <summary>
        /// Produces "&lt;quoted name&gt; &lt;TYPE&gt;[ DEFAULT v] NULL|NOT NULL[ PRIMARY KEY][
        /// identity keyword]". The SQL type uses only cnProvider, even when the name quoting
        /// followed db. Example with a provider matching neither client: a long? id marked primary
        /// key and identity gives "[id] INTEGER NOT NULL PRIMARY KEY", and [Column(500)] on a
        /// string gives "[info] VARCHAR(500) NULL".
        /// </summary>
        private string GetColumnString(ColumnTypes ct, int n, bool isNull, bool isPrimaryKey, bool isIdentity, string cnProvider, DbConnection db = null) {
            string cName = GetFieldName(Name, cnProvider, db) + " ";
            // Monta o campo
            switch (ct) {
                case ColumnTypes.integer:
                    if (cnProvider.Contains(".SqlClient")) {
                        cName += "INT";
                    } else if (cnProvider.Contains(".MySqlClient")) {
                        cName += "INT";
                    } else {
                        cName += "INTEGER";
                    }
                    break;
                case ColumnTypes.bigint:
                    if (cnProvider.Contains(".SqlClient")) {
                        cName += "BIGINT";
                    } else if (cnProvider.Contains(".MySqlClient")) {
                        cName += "BIGINT";
                    } else {
                        // Outside SqlClient and MySqlClient, bigint also becomes INTEGER, the same
                        // as integer.
                        cName += "INTEGER";
                    }
                    break;
                case ColumnTypes.valor:
                    if (cnProvider.Contains(".SqlClient")) {
                        cName += "DECIMAL";
                    } else if (cnProvider.Contains(".MySqlClient")) {
                        cName += "DECIMAL";
                    } else {
                        cName += "DECIMAL";
                    }
                    break;
                case ColumnTypes.varchar:
                    cName += "VARCHAR(" + n.ToString() + ")";
                    break;
                case ColumnTypes.time:
                    cName += "TIME";
                    break;
                case ColumnTypes.date:
                    cName += "DATE";
                    break;
                case ColumnTypes.datetime:
                    cName += "DATETIME";
                    break;
                case ColumnTypes.bit:
                    cName += "BIT";
                    break;
                case ColumnTypes.text:
                    cName += "TEXT";
                    break;
                case ColumnTypes.guid:
                    if (cnProvider.Contains(".SqlClient")) {
                        cName += "UNIQUEIDENTIFIER";
                    } else if (cnProvider.Contains(".MySqlClient")) {
                        cName += "CHAR(36)";
                    } else {
                        cName += "GUID";
                    }
                    break;
            }

            // DefaultValue is inserted verbatim, so a string default must already carry its own
            // SQL quotes.
            cName += (DefaultValue != null ? " DEFAULT " + DefaultValue : "") + (!isNull ? " NOT NULL" : " NULL") + (isPrimaryKey ? " PRIMARY KEY" : "");
            // Only SqlClient and MySqlClient get an identity keyword; other providers get nothing
            // appended.
            if (isIdentity) {
                if (cnProvider.Contains(".SqlClient")) {
                    cName += " IDENTITY";
                } else if (cnProvider.Contains(".MySqlClient")) {
                    cName += " AUTO_INCREMENT";
                } else {
                    cName = cName ?? "";
                }
            }
            return cName;
        }
    }
}
