/*
 * Declares the contracts that database entity classes implement for their lifecycle: syncing an id
 * after insert, update or delete, validation, delete checks, post-save and post-load steps, and
 * schema creation and migration by language and version. It also covers refresh, test, building an
 * item from a data reader, and a paged search.
 */
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;


namespace BrileDex.iDSecure.db
{
    public interface IDALSync
    {
        void SyncInsert(long id);
        void SyncUpdate(long id);
        void SyncDelete(long id);
    }


    public interface IDAL
    {
        /// <summary>
        /// The connection is optional and defaults to null.
        /// </summary>
        void Validate(DbConnection db = null);
        void CanDelete(long id, long idOperator);
        void SaveComplete(bool isPathUpdate, long idOperator); //isPathUpdate : avisa se o path foi modificado,
        /// <summary>
        /// The level defaults to 0 when the caller gives none.
        /// </summary>
        void LoadComplete(int level = 0);
    }

    public interface IDALCheck
    {
        /// <summary>
        /// Takes a version number as well as the language, so schema changes can follow the version
        /// given.
        /// </summary>
        void AlterTable(string language, int Versao, DbConnection db = null);
        void CreateTable(string Language, DbConnection db = null);
        void CreateIndexes(DbConnection db = null);
        void UpdateTable(string language, int Versao, DbConnection db = null);
    }

    public interface IDALEnable
    {
        void Refresh();
    }

    public interface IDALTest
    {
        void Test(long idOperator);
    }

    public interface IDataReaderItem<T> where T : new()
    {
        T ReaderItem(DbDataReader reader);
    }
}

namespace BrileDex.iDSecure.Tools
{
    public interface IListResult<T> where T : new()
    {
        /// <summary>
        /// where, searchTotal and value are passed by ref, so the implementation can rewrite them
        /// and the caller sees the new text. limit and offset page the results, and idOperator
        /// defaults to 1.
        /// </summary>
        T[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator=1);
    }
}
