/*
 * Builds the paged listing of user shift assignments. Search joins UserShifts with Users, Groups
 * and Shifts, adds an optional name filter and a checked ORDER BY, and runs the query through
 * DAL.Select with limit and offset. It maps each row into a UserShiftsList whose dates are
 * short-date strings in Config.Language. When a search value is given, rows are filtered again in
 * memory by a case-insensitive substring match on user or group name. On return, the two ref text
 * parameters are rewritten into count queries for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core;
using System.Data;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Time
{
    /// <summary>
    /// Each instance is one row of the listing, and Search builds new instances without reading any
    /// state of the instance it is called on.
    /// </summary>
    public class UserShiftsList : IListResult<UserShiftsList>
    {
        public long id;
        public string jsonStartDate;
        public string jsonEndDate;
        public string userName;
        public string groupName;
        public string shiftName;
        public int withCycleType;
        public int noCycleType;
        
        
        public UserShiftsList[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string sql = "SELECT us.id, us.startDate, us.endDate, u.name userName, g.name groupName, s.name shiftName, us.withCycleType, us.noCycleType FROM UserShifts us" +
                "\r\nLEFT JOIN Users u ON u.id=us.idUser" +
                "\r\nLEFT JOIN Groups g ON g.id=us.idGroup" +
                "\r\nLEFT JOIN Shifts s ON s.id=us.idShift";

            // Appending with AND keeps the caller's filter, and the same @value1 is matched
            // against both the user name and the group name.
            if (!string.IsNullOrEmpty(value))
                where = (string.IsNullOrEmpty(where) ? "" : where + " AND ") + "(u.name LIKE @value1 OR g.name LIKE @value1)";

            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;        

            // The order text is accepted only when every character is a letter, digit, underscore,
            // dot, comma or space, e.g. "u.name, us.id". Anything else, such as "name(1)",
            // silently drops the ORDER BY.
            if (!string.IsNullOrEmpty(order) && order.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ',' || c == ' '))
                sql += " ORDER BY " + order;

            // DAL.Select applies limit and offset and binds value to @value1.
            DataTable dt = DAL.Select(limit, offset, sql, value);
            
            List<UserShiftsList> listaRetorno = new List<UserShiftsList>();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // A group-only assignment has no user row in the LEFT JOIN; when
                    // Util.GetString gives null or empty, the name becomes an empty string so the
                    // Contains check below cannot fail on it.
                    string userName = !string.IsNullOrEmpty(Util.GetString(dt.Rows[i]["userName"])) ? Util.GetString(dt.Rows[i]["userName"]).ToLower() : string.Empty;
                    string groupName = !string.IsNullOrEmpty(Util.GetString(dt.Rows[i]["groupName"])) ? Util.GetString(dt.Rows[i]["groupName"]).ToLower() : string.Empty;

                    // Percent signs are trimmed from both ends and the text is lowercased, so
                    // "%Ana%" matches "mariana". This check runs after paging, so a page may hold
                    // fewer rows than limit.
                    if (userName.Contains(value.Trim('%').ToLower()) || groupName.Contains(value.Trim('%').ToLower()))
                    {
                        // The start and end dates are cast straight to DateTime and formatted with
                        // the "d" pattern of Config.Language.
                        listaRetorno.Add(new UserShiftsList()
                        {
                            id = Util.GetLong(dt.Rows[i]["id"], 0),
                            jsonStartDate = ((DateTime)dt.Rows[i]["startDate"]).ToString("d", new System.Globalization.CultureInfo(Config.Language)),
                            jsonEndDate = ((DateTime)dt.Rows[i]["endDate"]).ToString("d", new System.Globalization.CultureInfo(Config.Language)),
                            userName = Util.GetString(dt.Rows[i]["userName"]),
                            groupName = Util.GetString(dt.Rows[i]["groupName"]),
                            shiftName = Util.GetString(dt.Rows[i]["shiftName"]),
                            withCycleType = Util.GetInt(dt.Rows[i]["withCycleType"]),
                            noCycleType = Util.GetInt(dt.Rows[i]["noCycleType"]),
                        });
                    }
                }
                else
                {
                    listaRetorno.Add(new UserShiftsList()
                    {
                        id = Util.GetLong(dt.Rows[i]["id"], 0),
                        jsonStartDate = ((DateTime)dt.Rows[i]["startDate"]).ToString("d", new System.Globalization.CultureInfo(Config.Language)),
                        jsonEndDate = ((DateTime)dt.Rows[i]["endDate"]).ToString("d", new System.Globalization.CultureInfo(Config.Language)),
                        userName = Util.GetString(dt.Rows[i]["userName"]),
                        groupName = Util.GetString(dt.Rows[i]["groupName"]),
                        shiftName = Util.GetString(dt.Rows[i]["shiftName"]),
                        withCycleType = Util.GetInt(dt.Rows[i]["withCycleType"]),
                        noCycleType = Util.GetInt(dt.Rows[i]["noCycleType"]),
                    });
                }

            }

            where = "SELECT Count(1) FROM UserShifts us LEFT JOIN Users u ON u.id=us.idUser LEFT JOIN Groups g ON g.id=us.idGroup" + (where == null ? "" : " WHERE " + where);
            // searchTotal becomes a count over UserShifts alone, using its incoming text as the
            // WHERE clause when it is not null.
            searchTotal = "SELECT Count(1) FROM UserShifts " + (searchTotal == null ? "" : " WHERE " + searchTotal);

            return listaRetorno.ToArray();
        }
    }
}
