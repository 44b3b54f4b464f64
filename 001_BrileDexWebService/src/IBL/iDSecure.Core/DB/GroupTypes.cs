using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [Tools.Table]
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
            DAL.Save(db, new GroupTypes { name = "Departamento" }, noLog: true);
            DAL.Save(db, new GroupTypes { name = "Grupo" }, noLog: true);
            DAL.Save(db, new GroupTypes { name = "Empresas" }, noLog: true);            
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Tools.Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Tools.Column]
        public string name { get; set; }
    }
}
