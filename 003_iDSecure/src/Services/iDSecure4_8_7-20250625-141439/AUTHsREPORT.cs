using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.Access.UserManagement;
using BrileDex.iDSecure.Assets;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.Tools.Entities;
using BrileDex.iDSecure.Tools.Entities.Accesses;
using BrileDex.iDSecure.Tools.Entities.Users;
using BrileDex.iDSecure.Tools.iDSWebAccess;
using iDSC.Tools.Tools.Database;
using MySql.Data.MySqlClient;
using NPOI.SS.Formula.Functions;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Serialization;

namespace BrileDex.iDSecure.Access
{
    public interface Report
    {
        ListResult<T> List(ReportParameters parameters);
    }
}
