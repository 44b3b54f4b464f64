/*
 * Declares a Report interface with one List operation that turns ReportParameters into a
 * ListResult, the same request and result shapes the report web routes use.
 */
using BrileDex.iDSecure.Access.ReportsQueryEngines;
using BrileDex.iDSecure.Access.ReportsQueryEngines.ReportDB;
using BrileDex.iDSecure.Tools;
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
