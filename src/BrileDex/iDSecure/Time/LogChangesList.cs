/*
 * Lists log change entries with their user and group names, under a fixed filter and paged through
 * DAL.Select. The caller's where text is replaced by that filter, an ORDER BY is added only when
 * it passes a character check, and both by-ref strings are then turned into count queries over
 * LogChanges.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Resources;
using System.Data;

namespace BrileDex.iDSecure.Time
{
    public class LogChangesList : IListResult<LogChangesList>
    {
        public Int64 id;
        public DateTime time;

        public Int32 type;

        public String userName;
        public String groupName;

        public LogChangesList[] Search(ref String where, ref String searchTotal, String order, int limit, int offset, ref String value, Int64 idOperator = 1)
        {
            String query = @"SELECT l.id, l.type, l.time,
                            u.name userName, g.name groupName 
                            FROM LogChanges l
                            LEFT JOIN Users u ON u.id=l.idUser
                            LEFT JOIN Groups g ON g.id=l.idGroup ";

            where = "isModify=0 AND isDeleted=0 AND idLog=0";
            // The fixed filter keeps only rows with isModify and isDeleted at 0 and idLog at 0.
            query += " WHERE " + where;

            // Only word characters, whitespace, dots and commas are allowed. For example "l.time
            // desc" passes, while "time'" is dropped.
            if (!String.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && System.Text.RegularExpressions.Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                query += " ORDER BY " + order;
            }

            DataTable table = DAL.Select(limit, offset, query, value);
            List<LogChangesList> results = new List<LogChangesList>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                results.Add(new LogChangesList
                {
                    id = Util.GetLong(table.Rows[i]["id"], 0),
                    time = (DateTime)table.Rows[i]["time"],
                    type = Util.GetInt(table.Rows[i]["type"], 0),
                    userName = Util.GetString(table.Rows[i]["userName"], null),
                    groupName = Util.GetString(table.Rows[i]["groupName"], null)
                });
            }

            where = "SELECT Count(1) FROM LogChanges " + (where == null ? "" : " WHERE " + where);
            // where now holds a count query with the fixed filter, and searchTotal reuses its
            // incoming text as the WHERE clause when that text is not null.
            searchTotal = "SELECT Count(1) FROM LogChanges " + (searchTotal == null ? "" : " WHERE " + searchTotal);

            return results.ToArray();
        }
    }
}
