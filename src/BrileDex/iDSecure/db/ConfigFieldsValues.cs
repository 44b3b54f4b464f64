/*
 * Stores the values of custom fields: each row links a configfields definition (IdConfigField) to
 * a record (IdRecord) and holds its text. AlterTable widens FieldText to 200 characters on
 * databases below version 87, using each engine's own syntax. SQLite cannot change a column type
 * in place, so it rebuilds the table and then recreates the idrecord index.
 */
using System;
using System.Data.Common;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    [TableAttribute]
    public class ConfigFieldsValues : DALobject, IDALCheck, IListResult<ConfigFieldsValues>
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 87)
            {
                if (DAL.IsMsSql)
                {
                    DAL.ExecuteNonQuery2(db, "alter table configfieldsvalues alter column fieldtext varchar(200)");
                }
                else if (DAL.IsMySql)
                {
                    DAL.ExecuteNonQuery2(db, "alter table configfieldsvalues modify fieldtext varchar(200)");
                }
                else if (DAL.IsSQLite)
                {
                    // SQLite rebuild: rename, recreate from the class definition, copy the four
                    // listed columns, drop the old table; coluna1 gets no copied data.
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE configfieldsvalues RENAME TO configfieldsvalues_TEMP");
                    var sql = DAL.CreateTable<db.ConfigFieldsValues>(null);
                    DAL.ExecuteNonQuery2(db, sql);
                    DAL.ExecuteNonQuery2(db, "INSERT INTO configfieldsvalues (Id, IdConfigField, IdRecord, FieldText) SELECT Id, IdConfigField, IdRecord, FieldText FROM configfieldsvalues_TEMP");
                    DAL.ExecuteNonQuery2(db, "DROP TABLE configfieldsvalues_TEMP");

                    // The old index goes away with the dropped temp table, so it has to be made
                    // again on the new table.
                    CreateIndexes(db);
                }
            }
        }

        public void CreateTable(string language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
            // Non-unique index on idrecord; the same call serves table setup and the SQLite
            // rebuild.
            DAL.AddIndex("configfieldsvalues", "idrecord", false, db, 30);
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? Id { get; set; }

        [Column]
        public long? IdConfigField { get; set; }

        [Column]
        public long? IdRecord { get; set; }

        [Column(200)]
        public string FieldText { get; set; }

        [Column(IsNull = true)]
        public int? coluna1 { get; set; }

        public override string TAG => $"{nameof(db.ConfigFieldsValues)}: {FieldText}";

        /// <summary>
        /// Passes the caller's where and search value straight to DAL.Array without building a
        /// filter of its own.
        /// </summary>
        public ConfigFieldsValues[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            return DAL.Array<ConfigFieldsValues>(where, order, limit, offset, value);
        }
    }
}
