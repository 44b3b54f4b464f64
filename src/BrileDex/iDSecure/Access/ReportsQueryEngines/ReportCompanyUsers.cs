/*
 * Defines two row types for company reports. ReportCompanyUsersByType is one row per user, with a
 * translated person or visitor label. ReportCompanyUsers is one row per company, counting people
 * and visitors whose ids appear in a list given by the caller. Both export to a DataTable row
 * through ConvertToDataRow, following the caller's column names.
 */
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportCompanyUsersByType
    {
        public long user_id;

        public long user_type_id
        {
            get;
            set;
        }

        public string company_name
        {
            get;
            set;
        }

        public long company_id
        {
            get;
            set;
        }

        public string user_name
        {
            get;
            set;
        }

        public string user_type
        {
            get;
            set;
        }
       
        public ReportCompanyUsersByType()
        {

        }

        public ReportCompanyUsersByType(string company_name, long user_id, string user_name,
            long user_type_id, long company_id)
        {
            this.company_id = company_id;
            this.user_id = user_id;
            this.user_name = user_name;
            this.company_name = company_name;
            this.user_type_id = user_type_id;

            // Kind 0 is labelled "Person" and kind 1 "Visitor"; any other kind leaves user_type
            // null.
            if (user_type_id == 0)
            {
                user_type = Core.Resources.Localization.Translate("Person");
            }
            else if (user_type_id == 1)
            {
                user_type = Core.Resources.Localization.Translate("Visitor");
            }

        }

        //to dataset usage
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            // Only company_name, user_name and user_type are exported, each written at its
            // position in cols; ids are never copied.
            DataRow row = tb.NewRow();

            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "company_name")
                {
                    row[i] = company_name;
                }
                else if (cols[i] == "user_name")
                {
                    row[i] = user_name;
                }
                else if (cols[i] == "user_type")
                {
                    row[i] = user_type;
                }
            }

            return row;
        }

    }

    public class ReportCompanyUsers
    {
        /// <summary>
        /// Set only by the Groups constructor; CalculateNumberOfUsersAndVisitors reads its
        /// usersList, so counting needs an object built that way.
        /// </summary>
        Groups company;

        public ReportCompanyUsers()
        {
            this.number_of_users = 0;
            this.number_of_visitors = 0;
        }

        /// <summary>
        /// Chains to the parameterless constructor to zero both counts before copying the company
        /// name.
        /// </summary>
        public ReportCompanyUsers(Groups company):this()
        {
            this.company = company;
            this.company_name = company.name;
        }

        public string company_name{ get; set; }
        public int number_of_users { get; set; }
        public int number_of_visitors { get; set; }

        /// <summary>
        /// Counts members whose id is in internalUsersLocationIds: kind 0 raises number_of_users,
        /// kind 1 raises number_of_visitors, and any other kind throws. With members {1: kind 0, 2:
        /// kind 1, 3: kind 0} and ids [1, 2], the result is one user and one visitor. Counts add to
        /// earlier calls, and each Contains scans the whole list.
        /// </summary>
        internal void CalculateNumberOfUsersAndVisitors(List<long> internalUsersLocationIds)
        {
            foreach(Users user in company.usersList)
            {
                if(user.id != null)
                {
                    long user_id = Convert.ToInt64(user.id);
                    if (internalUsersLocationIds.Contains(user_id))
                    {
                        if(user.idType == 0)
                            this.number_of_users++;
                        else if(user.idType == 1)
                            this.number_of_visitors++;
                        else
                           throw new Exception();
                    }
                }
                
            }
        }

        //to dataset usage
        public DataRow ConvertToDataRow(DataTable tb, string[] cols)
        {
            // Writes the name and both counts at their positions in cols; unrecognised names leave
            // their cells at the default.
            DataRow row = tb.NewRow();

            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == "company_name")
                {
                    row[i] = company_name;
                }
                else if (cols[i] == "number_of_users")
                {
                    row[i] = number_of_users;
                }
                else if (cols[i] == "number_of_visitors")
                {
                    row[i] = number_of_visitors;
                }

            }

            return row;
        }
    }
}
