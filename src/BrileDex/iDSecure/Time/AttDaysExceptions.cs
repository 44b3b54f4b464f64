/*
 * Maps rows of the AttDaysExceptions table, each tying an exception id to one AttDays row, and
 * lists them for the current web request. GetSQLResults reads idUser, idGroup, initialDate and
 * finalDate from the request's query string and builds the row query; it also replaces the ref
 * where argument with a count query under the same filter. Search runs the row query with paging
 * and maps each returned row to an object.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Time {
    /// <summary>
    /// The MySQL foreign key uses ON DELETE CASCADE, so deleting an AttDays row also deletes every
    /// exception row that points to it.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkAttDaysExceptions_AttDays` FOREIGN KEY (`idAttDays`) REFERENCES `attDays` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class AttDaysExceptions : DALobject, IListResult<AttDaysExceptions> {

        #region Properties
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public Nullable<long> id { get; set; }
        [Column]
        public DateTime dtCreation { get; set; }
        [Column]
        public long idAttDays{ get; set; }
        [Column]
        public long idException { get; set; }
        public Nullable<Guid> calcGuid;
        /// <summary>
        /// A row with no id yet yields an empty string here, because a null Nullable&lt;long&gt;
        /// formats as empty.
        /// </summary>
        public override string TAG {
            get { return id.ToString(); }
        }
        #endregion

        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
        {
            // A missing or unparsable idUser or idGroup falls back to 0, which turns that filter
            // off.
            long idUser = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idUser"], 0);
            long idGroup = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idGroup"], 0);
            DateTime initialDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["initialDate"], DateTime.Now.AddMonths(-1));
            DateTime finalDate = Util.GetDate(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["finalDate"], DateTime.Now);
            // The upper bound is exclusive and formatted without a time of day. Moving it one day
            // ahead keeps every AttDays row dated on finalDate itself.
            finalDate = finalDate.AddDays(1);

            headers = new string[] { Localization.Translate("id"), Localization.Translate("DateTime"), Localization.Translate("Data"), Localization.Translate("exceptions") };

            string sql = "SELECT e.* FROM AttDaysExceptions e INNER JOIN AttDays a ON a.id=e.idAttDays ";

            where = "";
            value = null;
            // A positive idUser takes precedence and idGroup is then ignored. With neither set,
            // rows for all users in the date range are returned.
            if (idUser > 0)
                where += " a.idUser=" + idUser + " AND ";
            else if (idGroup > 0)
                where += " a.idUser IN (SELECT idUser FROM UserGroups WHERE idGroup=" + idGroup + ") AND ";
            where += string.Format("a.date >= '{0:yyyy-MM-dd}' AND a.date < '{1:yyyy-MM-dd}'", initialDate, finalDate);

            sql += "\r\nWHERE " + where;

            where = "SELECT count(1) FROM AttDaysExceptions e INNER JOIN AttDays a ON a.id=e.idAttDays WHERE " + where;

            // The order text is appended only if it consists of letters, digits, underscore, dot,
            // comma and space. For example, "e.dtCreation DESC" is appended, while "id;x" is
            // dropped and the rows come back unordered.
            if (!string.IsNullOrEmpty(order) && Regex.IsMatch(order, @"^[A-Za-z0-9_., ]+$"))
            {
                sql += " ORDER BY " + order;
            }
            return sql;
        }
        public AttDaysExceptions[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string[] headers;
            string sql = GetSQLResults("html", order, out headers, ref where, ref value);

            // value was set to null by GetSQLResults, and limit and offset select the page of
            // rows.
            DataTable tb = DAL.Select(limit, offset, sql, value);

            List<AttDaysExceptions> list = new List<AttDaysExceptions>();
            for (int i = 0; i < tb.Rows.Count; i++)
            {
                AttDaysExceptions o = DAL.From<AttDaysExceptions>(tb.Rows[i]);

                list.Add(o);
            }

            return list.ToArray();
        }
    }
}
