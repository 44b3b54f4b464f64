using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Database;
using BrileDex.Core.Commom;
using BrileDex.Core.RESTServer;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.iDAccess.Templates.HtmlUIAPI.Fields;
using MySqlX.Crud;

namespace BrileDex.iDSecure
{
    public interface ISendFullGetID<T> : ISendFullEqual<T> where T : GenericItem
    {
        long GetId();
    }
}
