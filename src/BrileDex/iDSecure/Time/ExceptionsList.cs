/*
 * Lists exceptions with the names of their user and group, paged through DAL.Select. The caller's
 * where text, an optional name search and a checked ORDER BY are appended to a fixed join query.
 * After reading the rows, both by-ref filter strings are replaced with count queries over
 * Exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Time
{
    public class ExceptionsList : IListResult<ExceptionsList>
    {
        public Int64 id;
        public Int64 idUser;
        public Int64 idGroup;

        public String userName;
        public String groupName;

        public String jsonStartTime;
        public String jsonEndTime;

        public ExceptionsList[] Search(ref String where, ref String searchTotal, String order, int limit, int offset, ref String value, Int64 idOperator = 1)
        {
            String query = @"SELECT e.id, e.startTime,
                            e.endTime, u.name userName,
                            g.name groupName FROM Exceptions e
                            LEFT JOIN Users u ON u.id=e.idUser
                            LEFT JOIN Groups g ON g.id=e.idGroup
                            LEFT JOIN ExceptionsType ex ON ex.id=e.idExceptionType
                          ";

            if (!String.IsNullOrEmpty(where))
            {
                query += " WHERE " + where;
            }

            // When value is empty it is passed through unchanged as the parameter.
            object parameter = value;
            if (!String.IsNullOrEmpty(value))
            {
                // The join adds WHERE when no caller filter was added, and AND otherwise.
                query += (String.IsNullOrEmpty(where) ? " WHERE " : " AND ") + "(u.name like @value1 or g.name like @value1)";
                // Wraps the search text for a contains match: "ana" becomes "%ana%", which matches
                // any user or group name holding "ana".
                parameter = "%" + value + "%";
            }

            // Accepts comma-separated column names, with optional dots or brackets, each
            // optionally followed by asc or desc in any case. For example "u.name DESC, e.id"
            // passes, while "name; x" fails and leaves the rows unordered.
            if (!String.IsNullOrEmpty(order) && Regex.IsMatch(order, @"^\s*[\w\.\[\]]+(\s+(asc|desc))?(\s*,\s*[\w\.\[\]]+(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
            {
                query += " ORDER BY " + order;
            }

            DataTable table = DAL.Select(limit, offset, query, parameter);
            List<ExceptionsList> results = new List<ExceptionsList>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // idUser and idGroup are not filled here and stay 0. Times use the same culture
                // and "g" pattern as Exceptions.jsonStartTime.
                results.Add(new ExceptionsList
                {
                    id = Util.GetLong(table.Rows[i]["id"], 0),
                    jsonStartTime = ((DateTime)table.Rows[i]["startTime"]).ToString("g", new CultureInfo(Config.Language)),
                    jsonEndTime = ((DateTime)table.Rows[i]["endTime"]).ToString("g", new CultureInfo(Config.Language)),
                    userName = Util.GetString(table.Rows[i]["userName"], null),
                    groupName = Util.GetString(table.Rows[i]["groupName"], null)
                });
            }

            where = "SELECT Count(1) FROM Exceptions " + (where == null ? "" : " WHERE " + where);
            // Each count query reuses its own incoming text as the WHERE clause when that text is
            // not null.
            searchTotal = "SELECT Count(1) FROM Exceptions " + (searchTotal == null ? "" : " WHERE " + searchTotal);

            return results.ToArray();
        }
    }
}
