/*
 * Describes the user types table. When the table is created, one row is inserted: a visitor type
 * whose name depends on the language code. UpdateTable, AlterTable and CreateIndexes do nothing.
 */
using System.Data.SQLite;
using BrileDex.iDSecure;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using System.Data.Common;


namespace BrileDex.iDSecure.db
{
    [Table()]
    public class UserTypes : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            string usertype = "Visitantes";

            // "es-ES" keeps "Visitantes" and "en-US" gives "Visitors"; any other code, including
            // null, keeps the initial "Visitantes".
            switch (language)
            {
                case "es-ES":
                    usertype = "Visitantes";
                    break;

                case "en-US":
                    usertype = "Visitors";
                    break;
            }


            UserTypes userTypes = new UserTypes()
            {
                name = usertype
            };


            // Saved through the given connection, which may be null, with operator id 0.
            DAL.Save(db,userTypes, 0, false, false);
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column()]
        public string name { get; set; }
    }
}
