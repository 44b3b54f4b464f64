/*
 * Schema check for the IntegrationDevices table whose only work is in AlterTable: databases
 * recorded below version 32 lose the idLast column through the DAL helper typed on this class,
 * while the other hooks do nothing.
 */
using System.Data.Common;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access
{
    class IntegrationDevices : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 32)
            {
                DAL.DropColumn<IntegrationDevices>("IntegrationDevices", "idLast", db);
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
