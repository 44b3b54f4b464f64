/*
 * Maps the link table that places a device relay on a floor plan, with x and y positions kept as
 * strings. Set applies batches built by the caller. Inserts go through DAL.Save, while deletes and
 * updates find rows by the pair of idFloorplan and idDeviceRelay rather than by id. Search builds
 * a SELECT over the table with an optional filter and a checked ORDER BY, then maps each row to an
 * object. The schema hooks are empty, and the Table attribute declares the two foreign keys.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Both foreign keys cascade on delete, so removing a floor plan or a relay also removes its
    /// placement rows.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkDeviceRelaysFloorplans1` FOREIGN KEY (`idFloorplan`) REFERENCES `floorplans` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,\r\n" +
                               "                               CONSTRAINT `fkDeviceRelaysFloorplans2` FOREIGN KEY (`idDeviceRelay`) REFERENCES `devicerelays` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class DeviceRelaysFloorplans : DALobject, IDALCheck, IListResult<DeviceRelaysFloorplans>
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void CreateTable(string language, DbConnection db = null)
        {
        }
        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idFloorplan { get; set; }

        [Column]
        public long idDeviceRelay { get; set; }

        [Column]
        public string xPosition { get; set; }

        [Column]
        public string yPosition { get; set; }

        public override string TAG
        {
            get { return id.ToString(); }
        }

        public static void Set(bool isPathUpdate, long idOperator, List<DeviceRelaysFloorplans> listInsert, List<DeviceRelaysFloorplans> listDelete, List<DeviceRelaysFloorplans> listUpdate)
        {
            if (listInsert != null)
            {
                foreach (var item in listInsert)
                {
                    DAL.Save(item, idOperator, isPathUpdate, false);
                }
            }

            if (listDelete != null)
            {
                foreach (var item in listDelete)
                {
                    // Both ids are longs, so the concatenated WHERE holds only digits and the
                    // fixed column names.
                    string where = "idFloorplan = " + item.idFloorplan.ToString() + " AND idDeviceRelay = " + item.idDeviceRelay.ToString();
                    DAL.ExecuteNonQuery("DELETE FROM devicerelaysfloorplans WHERE " + where);
                }
            }

            if (listUpdate != null)
            {
                foreach (var item in listUpdate)
                {
                    string set = "xPosition = @value1, yPosition = @value2";
                    string where = "idFloorplan = " + item.idFloorplan.ToString() + " AND idDeviceRelay = " + item.idDeviceRelay.ToString();
                    DAL.ExecuteNonQuery("UPDATE devicerelaysfloorplans SET " + set + " WHERE " + where, item.xPosition, item.yPosition);
                }
            }
        }

        /// <summary>
        /// The where text is appended exactly as given. The order text is appended only when it
        /// passes every check; otherwise the ORDER BY is dropped and rows come back unsorted. For
        /// example, "name DESC" matches the pattern, while "name;x" fails on the semicolon.
        /// </summary>
        public DeviceRelaysFloorplans[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string sql = "SELECT * FROM devicerelaysfloorplans";

            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }

            if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && System.Text.RegularExpressions.Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                sql += " ORDER BY " + order;
            }

            DataTable drs = DAL.Select(limit, offset, sql, value);
            List<DeviceRelaysFloorplans> retorno = new List<DeviceRelaysFloorplans>();

            for (int i = 0; i < drs.Rows.Count; i++)
            {
                // Only id and the two foreign keys are filled from the row, so xPosition and
                // yPosition stay null in Search results.
                retorno.Add(new DeviceRelaysFloorplans
                {
                    id = Util.GetLong(drs.Rows[i]["id"], 0),
                    idFloorplan = Util.GetLong(drs.Rows[i]["idFloorplan"], 0),
                    idDeviceRelay = Util.GetLong(drs.Rows[i]["idDeviceRelay"],0),
                });
            }

            return retorno.ToArray();
        }
    }
}
