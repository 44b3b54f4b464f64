/*
 * Card formats a credential may use, numbered explicitly 0 to 3, so each name keeps its number
 * even if the members are reordered.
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

#region Enums
namespace BrileDex.iDSecure.db
{
    public enum CardTypes
    {
        ASK = 0,
        MIFARE = 1,
        QRCODE = 2,
        Hexadecimal = 3
    }

}
#endregion
