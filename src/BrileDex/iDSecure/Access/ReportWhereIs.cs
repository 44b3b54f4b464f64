/*
 * Holds one row of a where-is report: user name, area id and name, access time, success and
 * message, all stored as strings.
 */
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.IO.Compression;

using Newtonsoft.Json.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Access
{
    public class ReportWhereIs
    {
        public string user_name;
        public string area_id;
        public string area_name;
        public string access_time;
        public string success;
        public string message;
    }
}
