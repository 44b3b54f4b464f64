/*
 * Report row holding a user's name, group name, status and expired flag as text columns, with TAG
 * fixed to "ReportUsersPerGroup".
 */
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportUsersPerGroup: DALobject
    {
        [Column]
        public string user_name { get; set; }
        [Column]
        public string group_name { get; set; }
        [Column]
        public string status { get; set; }
        [Column]
        public string expired { get; set; }
        
        public override string TAG
        {
            get
            {
                return "ReportUsersPerGroup";
            }
        }
    }
}
