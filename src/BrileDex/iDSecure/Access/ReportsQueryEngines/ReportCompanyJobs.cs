/*
 * A plain result row for a company and job report that holds names, a presence text, registered
 * and present counts and an isTotal flag; only the constructor holds any logic.
 */
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportCompanyJobs : DALobject
    {
        /// <summary>
        /// Sets both counts to zero and isTotal to false, the same as the default values of int and
        /// bool.
        /// </summary>
        public ReportCompanyJobs ()
	    {
            this.registeredCount = 0;
            this.presentCount = 0;
            this.isTotal = false;
	    }

        public string name
        {
            get;
            set;
        }
        public string companyName
        {
            get;
            set;
        }
        public string jobName
        {
            get;
            set;
        }
        public string present
        {
            get;
            set;
        }
        public int registeredCount
        {
            get;
            set;
        }
        public int presentCount
        {
            get;
            set;
        }


        public bool isTotal
        {
            get;
            set;
        }

        public override string TAG
        {
            get
            {
                return "ReportCompanyJobs";
            }
        }
    }
}
