/*
 * Schema check for the Integration table whose only work is a data step: databases recorded below
 * version 134 get each row's servidor value copied into name, while the other hooks do nothing.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    class Integration : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 134)
            {
                DAL.ExecuteNonQuery2(db, $"UPDATE Integration SET name=servidor");
            }

        }
        public void CreateTable(string language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }


    }
}
