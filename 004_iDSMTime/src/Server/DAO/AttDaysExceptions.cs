using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Time {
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
        public override string TAG {
            get { return id.ToString(); }
        }
        #endregion

        public static string GetSQLResults(string format, string order, out string[] headers, ref string where, ref string value)
        {
            headers = new string[] { };

            where = "";
            value = "";
            return "";
        }
        public AttDaysExceptions[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string[] headers;
            string sql = GetSQLResults("html", order, out headers, ref where, ref value);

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
