/*
 * Holds one access-permission report line, read by position from a DALobject's DataRow where only
 * the requested columns are present. The fields that were set are written back out in the same
 * order to a DataTable row.
 */
using BrileDex.iDSecure.db;
using System;
using System.Data;

namespace BrileDex.iDSecure.Access.ReportsQueryEngines
{
    public class ReportPermissions : DALobject
    {
        public string user_name { get; set; }
        public string cpf { get; set; }
        public string spec_name { get; set; }
        public string access_rule_name { get; set; }
        public override string TAG
        {
            get
            {
                return "ReportAccessRules";
            }
        }

        /// <summary>
        /// The flags must match the selected columns and their order, since each true flag consumes
        /// the next index: with isUserName false and isCpf true, cpf is read from index 0.
        /// </summary>
        internal void FillData(bool isUserName, bool isCpf, bool isAccessRuleName, bool isSpecName)
        {
            int index = 0;
            if (isUserName)
            {
                user_name = DataRow.ItemArray[index].ToString();
                index++;
            }
            if (isCpf)
            {
                cpf = DataRow.ItemArray[index].ToString();
                index++;
            }
            if (isAccessRuleName)
            {
                // A database null shows as "-" for access rule and spec name; user name and cpf
                // get no such default.
                access_rule_name = "-";
                if (DataRow.ItemArray[index] != DBNull.Value)
                {
                    access_rule_name = DataRow.ItemArray[index].ToString();
                }
                index++;
            }
            if (isSpecName)
            {
                spec_name = "-";
                if (DataRow.ItemArray[index] != DBNull.Value)
                {
                    spec_name = DataRow.ItemArray[index].ToString();
                }
                index++;
            }
        }

        /// <summary>
        /// Non-null fields fill consecutive cells, so a field that FillData skipped shifts the rest
        /// left, matching the column layout it was read from.
        /// </summary>
        public DataRow ConvertToDataRow(DataTable tb)
        {
            DataRow newLinha = tb.NewRow();
            int index = 0;
            if (user_name != null)
            {
                newLinha[index] = user_name;
                index++;
            }
            if (cpf != null)
            {
                newLinha[index] = cpf;
                index++;
            }
            if (access_rule_name != null)
            {
                newLinha[index] = access_rule_name;
                index++;
            }
            if (spec_name != null)
            {
                newLinha[index] = spec_name;
                index++;
            }
            return newLinha;
        }
    }
}
