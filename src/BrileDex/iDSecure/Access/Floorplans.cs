/*
 * Stores named floor plans, each with an image and the placement of reader relays on it.
 * LoadComplete fills readersFloorplan with every eligible relay and its current position, and puts
 * the image in foto as Base64 JPEG. The caller then edits isOnFloorplan and the positions. On
 * save, SaveComplete compares each entry with the database, passes insert, delete and update lists
 * to DeviceRelaysFloorplans.Set, and then stores or clears the image through Fotos. Validate keeps
 * names unique, and CanDelete refuses while any relay is placed on the plan. ReaderFloorplan is
 * the row shape of the LoadComplete query.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class Floorplans : DALobject, IDALCheck, IDAL, IListResult<Floorplans>
    {
        /// <summary>
        /// Holds Base64 image text, or the literal "DELETE" to remove the stored image on save.
        /// Null leaves the stored image untouched.
        /// </summary>
        public string foto;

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
        public string name { get; set; }

        public override string TAG
        {
            get { return name; }
        }

        public ReaderFloorplan[] readersFloorplan { get; set; }

        public override string ToString()
        {
            return name;
        }
        /// <summary>
        /// Decodes foto into a new Bitmap that the caller owns and must dispose. Invalid Base64
        /// makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public Bitmap FotoImage
        {
            get
            {
                if (foto == null)
                    return null;
                byte[] buffer = Convert.FromBase64String(foto);
                Bitmap ret1 = null, ret2 = null;
                using (Stream stream = new MemoryStream(buffer))
                {
                    // GDI+ needs the source stream kept open for as long as a Bitmap built from it
                    // lives. The copy in ret2 is taken while the stream is open, so the stream and
                    // ret1 can both be released.
                    ret1 = new Bitmap(stream);
                    ret2 = new Bitmap(ret1); //Precisa ser carregada assim para evitar erros no dispose.
                }
                ret1.Dispose();
                return ret2;
            }
        }

        public void Validate(DbConnection db = null)
        {
            // A new object has a null id, read here as 0, so the name check covers every row; when
            // editing, the object's own row is excluded. For example, renaming plan 4 to a name
            // already held by plan 7 counts 1 and throws.
            long idThis = Util.GetLong(this.id, 0);
            Int64 total = DAL.Count<Floorplans>("id <> " + idThis.ToString() + " and name=@value1", this.name);
            if (total > 0)
            {
                throw new DALException("Já existe uma planta baixa cadastrada com este nome.");
            }
        }

        public void CanDelete(long id, long idOperator)
        {
            // Any placement row for this id blocks the delete, even though the foreign key would
            // cascade those rows.
            Int64 total = DAL.Count<Floorplans>("id IN (SELECT idFloorplan FROM devicerelaysfloorplans WHERE idFloorplan = " + id.ToString() + ")");
            if (total > 0)
            {
                throw new DALException("Não é possivel excluir uma planta baixa com leitoras vinculadas a ela.");
            }
        }

        /// <summary>
        /// id.Value throws InvalidOperationException when id is null, so this method needs the
        /// row's id to be set.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (this.readersFloorplan != null)
            {
                List<DeviceRelaysFloorplans> listInsert = new List<DeviceRelaysFloorplans>();
                List<DeviceRelaysFloorplans> listDelete = new List<DeviceRelaysFloorplans>();
                List<DeviceRelaysFloorplans> listUpdate = new List<DeviceRelaysFloorplans>();  

                foreach (ReaderFloorplan item in this.readersFloorplan)
                {
                    // Runs one count query per reader. The count is 1 if this relay is already
                    // placed on this plan, and 0 otherwise.
                    Int64 total = DAL.Count<Floorplans>("id IN (SELECT idFloorplan FROM DeviceRelaysFloorplans WHERE idFloorplan = " + this.id.ToString() + " AND idDeviceRelay = " + item.idDeviceRelay.ToString() + ")");

                    DeviceRelaysFloorplans currentObject = new DeviceRelaysFloorplans
                    {
                        idFloorplan = this.id.Value,
                        idDeviceRelay = item.idDeviceRelay,
                        xPosition = item.xPosition,
                        yPosition = item.yPosition
                    };

                    // The count and the flag choose the action. Placed and unchecked means delete;
                    // not placed and checked means insert; placed and checked means update the
                    // positions; not placed and unchecked means nothing.
                    if (total > 0 && !item.isOnFloorplan)
                    {
                        listDelete.Add(currentObject);
                    }
                    else if (total == 0 && item.isOnFloorplan)
                    {
                        listInsert.Add(currentObject);
                    }
                    else if(total > 0 && item.isOnFloorplan)
                    {
                        listUpdate.Add(currentObject);
                    }
                }

                DeviceRelaysFloorplans.Set(isPathUpdate, idOperator, listInsert, listDelete, listUpdate);
            }
            // Image handling runs after the placements are applied, and only when foto is not
            // null.
            if (this.foto != null)
            {
                // The DELETE marker saves a null Bitmap. The return only skips the normal image
                // save, since nothing else follows.
                if (this.foto == "DELETE")
                {
                    Fotos.Save(this.id.Value, (Bitmap)null, Fotos.FotoTipo.FLOORPLAN);
                    return;
                }

                Fotos.Save(this.id.Value, this.FotoImage, Fotos.FotoTipo.FLOORPLAN);
            }
        }

        /// <summary>
        /// Needs id to be set. Lists the relays of devices that have no parent device and that are
        /// either not placed on any plan or placed on this one; relays placed on other plans are
        /// left out. For example, when loading plan 5, a relay on plan 3 is excluded, an unplaced
        /// relay appears, and a relay on plan 5 appears with its positions. Relay 2 of model 17
        /// devices is always excluded. A model number not named in the CASE yields a NULL model.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            string sql = "SELECT " +
                            "dr.id idDeviceRelay, " +
                            "d.id idDevice, " +
                            "d.name deviceName, " +
                            "CASE d.model WHEN 0 THEN 'iD Access' WHEN 1 THEN 'iD Access Pro' WHEN 3 THEN 'iD Access Nano' WHEN 4 THEN 'iD Fit' WHEN 5 THEN 'iD Access Prox' WHEN 6 THEN 'iD Block' " +
                            "WHEN 7 THEN 'iD Block Braço Articulado' WHEN 8 THEN 'iD Block_Balcão' WHEN 9 THEN 'iD Block PNE' WHEN 10 THEN 'iD Box' WHEN 11 THEN 'iD Flex' WHEN 14 THEN 'iD UHF' WHEN 15 THEN " +
                            "'iD Face' WHEN 16 THEN 'iD Block Facial' WHEN 17 THEN 'iD Block Next' END model, " +
                            "dr.reader reader, " +
                            "a.id idArea, " +
                            "a.name areaName, " +
                            "drf.idFloorplan = " + id.ToString() + " isOnFloorplan, " +
                            "drf.xPosition xPosition, " +
                            "drf.yPosition yPosition " +
                        "FROM " +
                            "devicerelays dr " +
                            "INNER JOIN devices d ON dr.idDevice = d.id " +
                            "INNER JOIN areas a ON dr.idAreaTo = a.id " +
                            "LEFT JOIN devicerelaysfloorplans drf ON drf.idDeviceRelay = dr.id " +
                        "WHERE " +
                            "(drf.idFloorplan IS NULL OR drf.idFloorplan = " + id.ToString() + ") " +
                            "AND d.parentDeviceId IS NULL " +
                            "AND NOT (d.model = 17 AND dr.relay = 2)";

            // The column aliases in the SELECT match the property names of ReaderFloorplan.
            this.readersFloorplan = DAL.Array<ReaderFloorplan>(sql);

            // A missing stored image sets foto to null, which a later SaveComplete treats as
            // "leave the image as it is".
            using (var img = Fotos.Load(this.id.Value, Fotos.FotoTipo.FLOORPLAN))
            {
                if (img == null)
                {
                    this.foto = null;
                    return;
                }
                this.foto = Util.ToBase64String(img, ImageFormat.Jpeg);
            }
        }
        
        /// <summary>
        /// Applies the same filter and ORDER BY checks as DeviceRelaysFloorplans.Search. Each row
        /// triggers its own Fotos.Load, so every result carries its image as Base64 JPEG. A NULL
        /// name makes the string cast throw InvalidCastException.
        /// </summary>
        public Floorplans[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string sql = "SELECT * FROM floorplans";

            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;
            }

            if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains("\\") && System.Text.RegularExpressions.Regex.IsMatch(order, @"^[\w\s.,]+$"))
            {
                sql += " ORDER BY " + order;
            }

            DataTable drs = DAL.Select(limit, offset, sql, value);
            List<Floorplans> retorno = new List<Floorplans>();

            for (int i = 0; i < drs.Rows.Count; i++)
            {
                long idFloorplan = Util.GetLong(drs.Rows[i]["id"], 0);
                using (var img = Fotos.Load(idFloorplan, Fotos.FotoTipo.FLOORPLAN))
                {
                    retorno.Add(new Floorplans
                    {
                        id = Util.GetLong(drs.Rows[i]["id"], 0),
                        name = (string)drs.Rows[i]["name"],
                        foto = img == null ? null : Util.ToBase64String(img, ImageFormat.Jpeg)
                    });
                }
            }

            return retorno.ToArray();
        }
    }

    /// <summary>
    /// Holds one row of the Floorplans.LoadComplete query: a relay with its device, model name,
    /// reader number, target area and position. isOnFloorplan comes from the query's comparison of
    /// drf.idFloorplan with the plan's id.
    /// </summary>
    public class ReaderFloorplan : DALobject
    {
        [Column]
        public long idDeviceRelay { get; set; }

        [Column]
        public long idDevice { get; set; }

        [Column]
        public string deviceName { get; set; }

        [Column]
        public string model { get; set; }

        [Column]
        public int reader { get; set; }

        [Column]
        public int idArea { get; set; }

        [Column]
        public string areaName { get; set; }

        [Column]
        public string xPosition { get; set; }

        [Column]
        public string yPosition { get; set; }
        
        [Column]
        public bool isOnFloorplan { get; set; }

        public override string TAG
        {
            get { return idDeviceRelay.ToString(); }
        }
    }
}
