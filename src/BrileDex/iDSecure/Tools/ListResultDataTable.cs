/*
 * Serves a paged, searchable list request in the style of DataTables: Search reads draw, start,
 * length, search, filter, enabled and notselect parameters from the current WCF web request,
 * builds a SQL condition string and a LIKE pattern, and passes them with the page bounds to
 * DAL.Select. ToIdList cleans the comma-separated id lists before they enter that condition. Any
 * exception is logged and the object is returned with whatever fields were already set.
 */
using BrileDex.iDSecure.db;
using BrileDex.Core.Tools;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;

namespace BrileDex.iDSecure.Tools
{
    public class ListResultDataTable
    {
        public Int32 draw;
        public Int32 recordsTotal;
        public Int32 recordsFiltered;
        /// <summary>
        /// The attribute tells data-contract serialization to omit this field when it is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public String error;
        /// <summary>
        /// Excluded from serialization, unlike the string data field.
        /// </summary>
        [IgnoreDataMember]
        public DataTable dataAsDataTable;
        public String data;
        public Boolean isConflict;
        public Int32 recordsToAdd;
        public Int32 recordsInDB;
        public Int32 userLimit;
        public String status;

        /// <summary>
        /// Keeps only the trimmed comma-separated parts that parse as long: " 3, x,7" gives "3,7".
        /// Null or empty passes through, and all-invalid input gives "", which later checks treat
        /// as absent.
        /// </summary>
        static string ToIdList(string values)
        {
            if (string.IsNullOrEmpty(values))
                return values;
            return string.Join(",", values.Split(',').Select(v => v.Trim()).Where(v =>
            {
                long n;
                return long.TryParse(v, out n);
            }));
        }

        public static ListResultDataTable Search(long idOperator)
        {
            ListResultDataTable dtR = new ListResultDataTable();

            try
            {

                Int32 iDraw = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["draw"], 0);
                Int32 iStart = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["start"], 0);
                Int32 iLength = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["length"], 0);
                Int32 idtype = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"], 0);
                Int32 iduser = Util.GetInt(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id_User"], 0);
                string sOrderItem = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["order[0][column]"];
                string sOrderDir = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["order[0][dir]"];
                string sSearch = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["search[value]"];
                string filterValues = ToIdList(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["filter[value][]"]);
                // The column index from order[0][column] selects which columns[n][data] parameter
                // is read.
                string sOrderColumn = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["columns[" + sOrderItem + "][data]"];
                string sNotSelect = ToIdList(System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["notselect"]);
                string sParamSearch = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["paramSearch"];
                
                String sParamSearchValue = null;
                string sCondition = null;
                // The raw search text is kept in searchAux because sSearch is overwritten when
                // notselect ids are given.
                var searchAux = sSearch;
                sSearch = string.IsNullOrEmpty(sNotSelect) ? sSearch : $"u.ID not in ({sNotSelect}) AND ";

                if (!string.IsNullOrEmpty(sNotSelect))
                {
                    // With notselect ids, only those exclusions and an optional name search apply;
                    // filter and enabled are ignored.
                    sCondition = $"id not in ({sNotSelect})";

                    if (!string.IsNullOrEmpty(searchAux))
                    {
                        sParamSearchValue = "%" + searchAux + "%";
                        // Backslashes and quotes are doubled before inlining, so a search of d'a
                        // becomes u.name like '%d''a%'; the same pattern also goes to DAL.Select
                        // as the search value.
                        sCondition = sCondition + " AND u.name like '" + sParamSearchValue.Replace("\\", "\\\\").Replace("'", "''") + "'";
                    }
                }
                else
                {
                    String enabled = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["enabled"];
                    bool bEnabled;
                    int iEnabled;
                    // bool.TryParse ignores case, so "True" gives "1" and "false" gives "0"; an
                    // integer is normalized, "07" giving "7"; anything else drops the clause.
                    if (bool.TryParse(enabled, out bEnabled))
                        enabled = bEnabled ? "1" : "0";
                    else if (int.TryParse(enabled, out iEnabled))
                        enabled = iEnabled.ToString();
                    else
                        enabled = null;

                    // An empty search stays as it is, so no LIKE pattern is built; "ab" becomes
                    // "%ab%".
                    if (!string.IsNullOrEmpty(sSearch))
                        sParamSearchValue = "%" + sSearch + "%";
                    else
                        sParamSearchValue = sSearch;

                    // For example, filter "1,2" with enabled true yields " NOT id IN(1,2) AND
                    // enabled = 1".
                    if (!string.IsNullOrEmpty(filterValues))
                    {
                        if (!string.IsNullOrEmpty(sCondition))
                            sCondition += " AND ";

                        sCondition = sCondition + " NOT id IN(" + filterValues + ")";
                    }

                    if (!string.IsNullOrEmpty(enabled))
                    {
                        if (!string.IsNullOrEmpty(sCondition))
                            sCondition += " AND ";

                        sCondition = sCondition + " enabled = " + enabled;
                    }
                }

                // Page size and offset come straight from length and start; sCondition stays null
                // when no clause was added.
                dtR.dataAsDataTable = DAL.Select(iLength, iStart, sCondition, sParamSearchValue);


                // draw is echoed back so the caller can match this reply to its request.
                dtR.draw = iDraw;
                dtR.recordsFiltered = dtR.recordsTotal = 10;
                Logger.AddLogDetail("ListResult OK " + dtR.recordsFiltered + "/" + dtR.recordsTotal);

                LogFile.Info("ListResult OK " + dtR.recordsFiltered + "/" + dtR.recordsTotal);
            }
            catch (Exception e1)
            {
                // Errors go to both logs and are not rethrown; the caller still gets dtR, possibly
                // holding only defaults.
                Logger.AddLog(e1, EventLogEntryType.Warning, false);
                LogFile.Error(e1, "");
            }

            return dtR;
        }
    }
}
