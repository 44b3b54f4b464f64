/*
 * A table row assigning a shift to a user or group between two dates, plus three nullable cycle
 * type columns. Its foreign key cascades deletes and updates from Shifts. AlterTable runs data
 * migrations keyed on the stored schema version, and the other IDALCheck methods do nothing. Shift
 * and User load the related row on each read. Set inserts a new assignment only when it does not
 * overlap any of that user's existing assignments.
 */
using System;
using System.Data.Common;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;

using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    [TableAttribute(ConstraintMySQL="CONSTRAINT `fkUserShifts_Shift` FOREIGN KEY (`idShift`) REFERENCES `Shifts` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
    public class UserShifts : IDALCheck
    {
        public void AlterTable(String language, int Versao, DbConnection db = null)
        {
            // Below version 63, rows with idShift 0 get noCycleType 1.
            if (Versao < 63)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE UserShifts SET NoCycleType = 1 WHERE idShift = 0");
            }
            // Below version 80, noCycleType becomes the newer pair. A value of 0 gives cycleType 1
            // and withCycleType 1, and a value above 0 gives cycleType 2 and withCycleType 0. A
            // database below 63 runs both steps in order, so rows marked 1 just above end with
            // cycleType 2. A null noCycleType matches neither update.
            if (Versao < 80)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE UserShifts SET cycleType = 1, withCycleType = 1 WHERE noCycleType = 0");
                DAL.ExecuteNonQuery2(db, "UPDATE UserShifts SET cycleType = 2, withCycleType = 0 WHERE noCycleType > 0");
            }
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        public void CreateTable(string Language, DbConnection db = null)
        {
        }

        public void UpdateTable(String language, int Versao, DbConnection db = null)
        {
        }


        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public Int64? id { get; set; }

        [ColumnAttribute]
        public Int64 idShift { get; set; }

        [ColumnAttribute]
        public Int64 idUser { get; set; }

        [ColumnAttribute]
        public Int64 idGroup { get; set; }

        [ColumnAttribute]
        public DateTime startDate { get; set; }

        [ColumnAttribute]
        public DateTime endDate { get; set; }

        [ColumnAttribute(IsNull = true)]
        public int? noCycleType { get; set; }

        [ColumnAttribute(IsNull = true)]
        public int? cycleType { get; set; }

        [ColumnAttribute(IsNull = true)]
        public int? withCycleType { get; set; }

        /// <summary>
        /// Every read runs a new DAL.Load; nothing is cached.
        /// </summary>
        internal Shifts Shift
        {
            get
            {
                return DAL.Load<Shifts>(idShift);
            }
        }

        internal Users User
        {
            get
            {
                return DAL.Load<Users>(idUser);
            }
        }

        public String jsonStartDate
        {
            get
            {
                return startDate.ToString("d", new CultureInfo(Config.Language));
            }
            set
            {
                this.startDate = DateTime.Parse(value, new CultureInfo(Config.Language));
            }
        }

        public String jsonEndDate
        {
            get
            {
                return endDate.ToString("d", new CultureInfo(Config.Language));
            }
            set
            {
                this.endDate = DateTime.Parse(value, new CultureInfo(Config.Language));
            }
        }

        public static void Set(long idUsuario, long idCiclo, DateTime inicio, DateTime fim, Int64 idOperator)
        {
            var tObject = new UserShifts
            {
                idUser = idUsuario,
                idShift = idCiclo,
                startDate = inicio,
                endDate = fim,
            };
            // Counts this user's rows whose start or end falls within the new range, or that span
            // it entirely. BETWEEN is inclusive, so touching ranges also count. For example, an
            // existing day 10 to day 20 blocks a new day 12 to day 15 through the third clause,
            // and blocks day 20 to day 25 through the shared end.
            long exist = Util.GetInt(DAL.ExecuteScalar("SELECT COUNT(1) FROM UserShifts WHERE idUser=" + idUsuario + " AND ((startDate BETWEEN @value1 AND @value2) OR (endDate BETWEEN @value1 AND @value2) OR (startDate <= @value1 AND endDate >= @value2))", new object[] { inicio, fim }), 0);
            if (exist > 0)
            {
                // On overlap nothing is saved.
                throw new DALException("Usuário já tem um ciclo neste intervalo");
            }
            DAL.Save<UserShifts>(tObject, idOperator, false, false);
        }
    }
}
