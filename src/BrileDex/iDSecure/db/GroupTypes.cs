/*
 * Seeds the group-type table with three named rows when the table is created. The update, alter
 * and index hooks do nothing.
 */
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [Table]
    public class GroupTypes : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // No id is set, so each row takes the identity value that the database assigns.
            DAL.Save(db, new GroupTypes { name = "Departamento" });
            DAL.Save(db, new GroupTypes { name = "Grupo" });
            DAL.Save(db, new GroupTypes { name = "Empresas" });            
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }
    }
}
