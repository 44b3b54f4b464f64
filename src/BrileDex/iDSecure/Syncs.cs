/*
 * Declares ISendFullGetID, which adds to ISendFullEqual a way to read the item's long id, with T
 * limited to GenericItem.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;

namespace BrileDex.iDSecure
{
    public interface ISendFullGetID<T> : ISendFullEqual<T> where T : GenericItem
    {
        long GetId();
    }
}
