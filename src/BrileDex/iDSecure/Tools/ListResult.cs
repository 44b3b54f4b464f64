/*
 * Answers a paged table request in the DataTables server-side format for any record type T. Search
 * reads paging, ordering, search and filter values from the current web request's query string,
 * cleans the id lists, flag and column name through the Only helpers, and assembles a SQL where
 * clause with a @value1 search pattern. The clause goes either to T's own IListResult search, when
 * T implements it, or to the generic DAL array query, and the same values drive the filtered
 * count. The reply echoes the draw counter so the client can match it to its request.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Search fills only draw, recordsFiltered, recordsTotal and data; the remaining fields are
    /// left for other callers.
    /// </summary>
    public class ListResult<T> where T : new()
    {
        public int draw;
        public int recordsTotal;
        public int recordsFiltered;
        [DataMember(EmitDefaultValue = false)]
        public string error;
        public T[] data;
        public bool isConflict;
        public int recordsToAdd;
        public int recordsInDB;
        public int userLimit;
        public string status;

        /// <summary>
        /// Keeps only trimmed comma-separated parts that parse as long: " 1, x ,3" becomes "1,3".
        /// Null or empty passes through, and input with no numbers becomes an empty string, which
        /// the callers treat as absent.
        /// </summary>
        static string OnlyIds(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return string.Join(",", value.Split(',').Select(x => x.Trim()).Where(x => long.TryParse(x, out _)));
        }

        /// <summary>
        /// Normalizes boolean or integer text: "True" gives "1", " 0 " gives "0", anything else
        /// gives null.
        /// </summary>
        static string OnlyFlag(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            if (bool.TryParse(value.Trim(), out var flag)) return flag ? "1" : "0";
            return long.TryParse(value.Trim(), out var number) ? number.ToString() : null;
        }

        /// <summary>
        /// Accepts only letters, digits, underscore and dot, so u.name passes and any value with
        /// spaces or quotes becomes null.
        /// </summary>
        static string OnlyColumn(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return Regex.IsMatch(value, @"^[A-Za-z0-9_.]+$") ? value : null;
        }

        public static ListResult<T> Search(long idOperator,long[] idsFilterPayload = null)
        {
            ListResult<T> returnData = null;
            try
            {
                // Missing or non-numeric values fall back to 0.
                var draw = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["draw"], 0);
                var start = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["start"], 0);
                var length = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["length"], 0);
                var idType = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"], 0);
                var idUser = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id_User"], 0);

                // You could have more of these order elements based on how many columns you have
                var orderColumnNumber = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["order[0][column]"];
                var orderColumnDirection = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["order[0][dir]"];

                // Search textbox set on your Datatables table
                var searchText = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["search[value]"];

                var filter = OnlyIds(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["filter[value][]"]);
                // Order column name requires that you send data: 'columns' from Datatables server side processing
                var orderColumnName = OnlyColumn(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["columns[" + orderColumnNumber + "][data]"]);
                var enabled = OnlyFlag(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["enabled"]);
                var notSelect = OnlyIds(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["notselect"]);
                var includeSelect = OnlyIds(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["include[]"]);
                var paramSearch = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["paramSearch"];

                var searchValue = (string)null;
                var where = (string)null;
                var whereOr = (string)null;

                // An explicit id array from the caller replaces the notselect query value.
                if (idsFilterPayload != null)
                {
                    notSelect = string.Join(",", idsFilterPayload);
                }

                // For Users, the search text is also matched against the joined u.name column; the
                // pattern is set again in the next block.
                if (!string.IsNullOrEmpty(notSelect))
                {
                    where = $"id not in ({notSelect})";
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        searchValue = "%" + searchText + "%";
                        if (typeof(T) == typeof(Users))
                        {
                            where += " AND u.name like @value1";
                        }
                    }
                }

                // Builds an OR group over the searchable properties T actually has. Example:
                // searching "Pro" on a type with name, host and model gives (name LIKE @value1 OR
                // host LIKE @value1 OR model = n), with one model term per DeviceModels name
                // containing "Pro" case-sensitively, then joins it with AND to any earlier clause.
                if (!string.IsNullOrEmpty(searchText))
                {
                    searchValue = "%" + searchText + "%";
                    var filtersString = new[] { "name", "host", "port", "serial" };
                    var allFilters = new[] { "name", "host", "model", "port", "ssl", "serial" };

                    var tProps = typeof(T).GetProperties();
                    var filteredProps = (from x in typeof(T).GetProperties() select x.Name).Where(x => allFilters.Contains(x));
                    if (filteredProps.Any())
                    {
                        var sql = "";
                        var hasAny = true;
                        foreach (var filterName in filtersString)
                        {
                            if (filteredProps.Any(x => x == filterName))
                            {
                                if (!hasAny) sql += " OR ";
                                else hasAny = false;
                                sql += "" + filterName + " LIKE @value1";
                            }
                        }

                        if (filteredProps.Any(x => x == "model"))
                        {
                            string[] modelNames = Enum.GetNames(typeof(iDAccess.DeviceModels));
                            foreach (var modelName in modelNames)
                            {
                                if (modelName.Contains(searchText))
                                {
                                    if (!hasAny) sql += " OR ";
                                    else hasAny = false;
                                    sql += $"model = {(int)Enum.Parse(typeof(iDAccess.DeviceModels), modelName)}";
                                }
                            }
                        }
                        if (filteredProps.Any(x => x == "ssl"))
                        {
                            // ssl matches when the search text is part of the translated Yes or No
                            // word, becoming 1 or 0.
                            var sslSearch = Localization.Translate("Yes").Contains(searchText) ? "1" :
                                Localization.Translate("No").Contains(searchText) ? "0" : string.Empty;
                            if (!string.IsNullOrEmpty(sslSearch))
                            {
                                if (!hasAny) sql += " OR ";
                                else hasAny = false;
                                sql += $"ssl = {sslSearch}";
                            }
                        }

                        if (!string.IsNullOrEmpty(where))
                        {
                            where += " AND ";
                        }
                        where += $"({sql})";
                    }
                }
                else
                {
                    // Without search text, the value passes through as null or empty, without
                    // wildcards.
                    searchValue = searchText;
                }


                // Types with a parentDeviceId property list only rows that have no parent.
                if (typeof(T).GetProperty("parentDeviceId") != null)
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " AND parentDeviceId is null";
                    }
                    else where = "parentDeviceId is null";
                }

                // Falls back to name when no valid column was sent; that branch ignores the
                // direction, so a desc request without a column still sorts ascending.
                if (string.IsNullOrEmpty(orderColumnName) && typeof(T).GetProperty("name") != null)
                {
                    orderColumnName = "name";
                }
                else if (orderColumnDirection == "desc")
                {
                    orderColumnName += " desc";
                }

                // filter excludes ids, include restricts to ids and enabled matches the normalized
                // 1 or 0; each piece gets an AND only when a clause already exists.
                if (!string.IsNullOrEmpty(filter))
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " AND ";
                    }
                    where += " NOT id IN(" + filter + ")";
                }

                if (!string.IsNullOrEmpty(includeSelect))
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " AND ";
                    }
                    where += " id IN(" + includeSelect + ")";
                }

                if (!string.IsNullOrEmpty(enabled))
                {
                    if (!string.IsNullOrEmpty(where))
                    {
                        where += " AND ";
                    }
                    where += " enabled = " + enabled;
                }

                // A blank T is created only to learn whether T supplies its own search, which
                // receives where, whereOr and searchValue by reference; any changes it makes feed
                // the counts below.
                var iLR = Activator.CreateInstance<T>() as IListResult<T>;
                returnData = new ListResult<T>();

                if (iLR != null)
                {
                    returnData.data = iLR.Search(ref where, ref whereOr, orderColumnName, length, start, ref searchValue, idOperator);
                }
                else
                {
                    returnData.data = DAL.Array<T>(where, orderColumnName, length, start, searchValue);
                }
                returnData.draw = draw;
                // recordsFiltered uses the final clause and search value, while recordsTotal uses
                // whereOr alone, which stays null unless a custom search sets it.
                returnData.recordsFiltered = DAL.Count<T>(where, searchValue);
                returnData.recordsTotal = DAL.Count<T>(whereOr);
                Logger.AddLogDetail("ListResult OK " + returnData.recordsFiltered + "/" + returnData.recordsTotal);
                Core.Tools.LogFile.Info("ListResult OK " + returnData.recordsFiltered + "/" + returnData.recordsTotal);
            }
            catch (Exception e)
            {
                // On failure the method returns null, or the partly filled result if it was
                // already created.
                Logger.AddLog(e, System.Diagnostics.EventLogEntryType.Warning, false);
                Core.Tools.LogFile.Error(e, "");
            }
            return returnData;
        }
    }
}
