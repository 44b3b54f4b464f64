using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Commom;
using BrileDex.Core.Database;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.Core.RESTServer;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using MySqlX.Crud;
using BrileDex.Core.Dahua.Model.Dash;
using BrileDex.Core.Dahua;
using zkemkeeper;
using BrileDex.iDSecure.Bllw;

#region Enums
namespace BrileDex.iDSecure.db
{
    public enum CardTypes
    {
        ASK = 0,
        MIFARE = 1,
        QRCODE = 2
    }

}
#endregion
