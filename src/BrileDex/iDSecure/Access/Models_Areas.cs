/*
 * Stores areas as table rows and handles their device side. Saving an area can store or clear its
 * photo and point chosen device readers at it; readers that are removed go back to area 1. Loading
 * fills the photo and the linked top-level readers using the shared SQL fragments below. Any
 * insert, update or delete marks every device for a full sync. Sync then pushes single areas to
 * devices, except area 1. The static ADE and exit-area flags are recalculated only when Refresh
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.ServiceModel.Web;
using BrileDex.iDSecure.db;
using BrileDex.iDAccess;
using System.Drawing;
using System.Text.RegularExpressions;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.Access.NewSync;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class Areas : DALobject, IDAL, IConvertDevice<BrileDex.iDAccess.Areas>, IDALEnable, IListResult<Areas>, IDALSync, IDALCheck, ISendSync
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public string name { get; set; }
        [Column]
        public int externa { get; set; } // indica se a área é externa, exterior!
        [Column]
        public int ade { get; set; } // indica se a área faz Anti-Dupla-Entrada (ADE)
        [Column]
        public int OccupancyControl { get; set; }    // Ativa o controle de lotação da área
        [Column]
        public int maxOccupancy { get; set; }    // Máximo de pessoas para área
        /// <summary>
        /// True when at least one area row has ade &gt; 0. Only Refresh sets it, so it can be stale
        /// until Refresh runs again.
        /// </summary>
        public static bool hasADE { get; private set; }

        public static bool hasExitAreaConfigured { get; private set; } //Indica se tem alguma area externa configurada

        void IDALEnable.Refresh()
        {
            // Both flags come from row counts, so one matching area is enough to turn a flag on.
            // The log line is written only when ADE is on.
            hasADE = DAL.Count<Areas>("ade>0") > 0;
            if (hasADE) Logger.AddLog("ADE (Anti Dupla Entrada) ATIVADO!");  
            hasExitAreaConfigured = DAL.Count<Areas>("externa = 1") > 0;
        }

        public override string TAG
        {
            get { return name; }
        }


        /// <summary>
        /// Readers whose relay leads into this area. LoadComplete fills this list, and SaveComplete
        /// reads it back to point those readers at this area.
        /// </summary>
        public DeviceInfo[] devInfo { get; set; }

        public override string ToString()
        {
            return this.name;
        }

        public BrileDex.iDAccess.Areas ConvertDevice()
        {
            BrileDex.iDAccess.Areas ret = new BrileDex.iDAccess.Areas();
            // id.Value throws when id is null, so only convert an area that has been saved.
            ret.id = id.Value;
            ret.name = name;
            return ret;
        }

        #region foto
        /// <summary>
        /// Base64 image text. The literal "DELETE" is a marker that SaveComplete turns into photo
        /// removal, and null leaves the stored photo unchanged.
        /// </summary>
        public string foto;
        public Bitmap FotoImage
        {
            get
            {
                // The image is decoded from the stream and then copied into a second Bitmap. GDI+
                // needs a bitmap's source stream to stay open, and the MemoryStream is disposed at
                // the end of the using block, so the returned copy must not depend on it.
                if (foto == null) return null;
                byte[] b = Convert.FromBase64String(foto);
                Bitmap bi = null;
                Bitmap ret = null;
                using (var ms = new System.IO.MemoryStream(b))
                {
                    bi = new Bitmap(ms);
                    ret = new Bitmap(bi);
                }
                bi.Dispose();
                return ret;
            }
        }
        #endregion

        public void Validate(DbConnection db = null)
        {
            // A null id becomes 0, so a new area is checked against every row. For example, area 5
            // saving its own unchanged name is excluded by id<>5 and passes.
            long _id = Util.GetLong(this.id, 0);
            if (DAL.Count<Areas>("id<>" + _id.ToString() + " and name=@value1", new object[] { name }) > 0)
                throw new DALException("Já existe uma área cadastrado com este nome");
        }
        public void CanDelete(long id, long idOperator)
        {
            // Area 1 is treated as the default throughout: deletion refuses it, Sync skips it, and
            // readers removed from an area fall back to it.
            if (id == 1)
                throw new DALException("Não é possivel excluir a área padrão");

            // Deletion is blocked while any DeviceRelays row uses this area as its source
            // (idAreaFrom) or its target (idAreaTo).
            if (DAL.Count<Areas>("(id IN (SELECT idAreaFrom FROM DeviceRelays WHERE idAreaFrom=" + id.ToString() + ")) OR (id IN (SELECT idAreaTo FROM DeviceRelays WHERE idAreaTo=" + id.ToString() + "))") > 0)
                throw new DALException("Não é possivel excluir uma área que está vinculado a alguma leitora");
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (foto != null)
                if (foto == "DELETE")
                    Fotos.Save(this.id.Value, null, Fotos.FotoTipo.AREA);
                else
                    Fotos.Save(this.id.Value, FotoImage, Fotos.FotoTipo.AREA);


            if (devInfo != null)
            {
                foreach (DeviceInfo dev in devInfo)
                {
                    // Chosen from the model string and passed to DeviceRelays.Set. The exact-name
                    // list is checked first, so "iDBlock_Next" gives 2 before the
                    // Contains("iDBlock") test is reached, while "iDBlock_Braco" gives 1. Any
                    // model that matches nothing keeps 0.
                    int b = 0;

                    if (dev.model == "iDAccess" || dev.model == "iDFit" || dev.model == "iDAccessProx" || dev.model == "iDFlex" || 
                        dev.model == "iDAccess_Nano" || dev.model == "iDAccess_Pro" || dev.model == "iDFace" || dev.model == "iDBlock_Next")
                        b = 2;
                    else if (dev.model.Contains("iDBox"))
                        b = 4;
                    else if (dev.model.Contains("iDBlock") || 
                        dev.model == "iDUHF")
                        b = 1;

                    // All relays of the device are loaded, the ones on the matching reader are
                    // retargeted to this area, and the whole array is written back.
                    DeviceRelays[] relays = DeviceRelays.Get(dev.id);
                    for (int i = 0; i < relays.Length; i++)
                    {
                        if (dev.reader == relays[i].reader)
                            relays[i].idAreaTo = (int)this.id.Value;
                    }
                    DeviceRelays.Set(dev.id, idOperator, relays, b);

                    // Runs after Set, passing the device id, this area's id and the operator.
                    DeviceRelays.UpdateChildren(dev.id, (int)id.Value, idOperator);
                }
            }
            if (readerToDelete != null)
            {
                foreach (ReaderToDelete read in readerToDelete)
                {
                    // Same mapping as above, except that iDBox must match exactly here instead of
                    // by Contains.
                    int b = 0;
                    if (read.model == "iDAccess" || read.model == "iDFit" || read.model == "iDAccessProx" || read.model == "iDFlex" || read.model == "iDAccess_Nano" || read.model == "iDAccess_Pro" || read.model == "iDFace" || read.model == "iDBlock_Next")
                        b = 2;
                    else if (read.model == "iDBox") b = 4;
                    else if (read.model.Contains("iDBlock") || read.model == "iDUHF") b = 1;

                    DeviceRelays[] relays = DeviceRelays.Get(read.devId);
                    for (int i = 0; i < relays.Length; i++)
                    {
                        if (relays[i].reader == read.reader)
                            relays[i].idAreaTo = 1;
                    }
                    DeviceRelays.Set(read.devId, idOperator, relays, b);
                    DeviceRelays.UpdateChildren(read.devId, 1, idOperator);
                }
            }
        }
        public void LoadComplete(int level = 0)
        {
            // The loaded Bitmap is disposed after it is encoded as base64 JPEG. A null result
            // clears foto.
            using (Bitmap b = Fotos.Load(id.Value, Fotos.FotoTipo.AREA))
                if (b == null) foto = null;
                else foto = Util.ToBase64String(b, System.Drawing.Imaging.ImageFormat.Jpeg);

            // Keeps only devices with no parent whose relay targets this area. The clause is
            // appended to SQLfields + SQLfrom.
            string where = "WHERE dr.idAreaTo=" + id.ToString() + " " + "" + "AND d.parentDeviceId IS NULL; ";

            devInfo = DAL.Array<BrileDex.iDSecure.db.DeviceInfo>(Areas.SQLfields + Areas.SQLfrom + where);

        }

        #region Web
        /// <summary>
        /// The CASE turns numeric model codes into the model name strings that SaveComplete
        /// compares against. A code with no WHEN yields a NULL model.
        /// </summary>
        public const string SQLfields = "SELECT d.id, d.name name, p.name current_parking, d.vehicleControl is_parking, CASE d.model WHEN 0 THEN 'iDAccess' WHEN 1 THEN 'iDAccess_Pro' WHEN 3 THEN 'iDAccess_Nano' WHEN 4 THEN 'iDFit' WHEN 5 THEN 'iDAccessProx' WHEN 6 THEN 'iDBlock' WHEN 7 THEN 'iDBlock_Braco' WHEN 8 THEN 'iDBlock_Balcao' WHEN 9 THEN 'iDBlock_Pne' WHEN 10 THEN 'iDBox' WHEN 11 THEN 'iDFlex' WHEN 12 THEN 'iDX' WHEN 13 THEN 'iDClass' WHEN 14 THEN 'iDUHF' WHEN 15 THEN 'iDFace' WHEN 16 THEN 'iDBlock_Facial' WHEN 17 THEN 'iDBlock_Next'END model, dr.reader reader, d.host ip, a.name current_area, dr.relay relay ";
        /// <summary>
        /// LEFT JOINs keep every relay row even when its device, area or parking row is missing,
        /// which leaves those columns NULL.
        /// </summary>
        public const string SQLfrom = "FROM devicerelays dr LEFT JOIN devices d on dr.idDevice = d.id LEFT JOIN areas a on dr.idAreaTo = a.id LEFT JOIN parkings p on dr.idParking = p.id ";
        /// <summary>
        /// Filled by the web client and read only by SaveComplete.
        /// </summary>
        public ReaderToDelete[] readerToDelete;
        #endregion

        #region Web
        public Areas[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {            
            string sql = "SELECT * FROM areas";

            // Read from the current web request's query string, so this needs an active
            // WebOperationContext. Text that does not parse as a number leaves externaValue at 0,
            // which filters on externa = 0.
            string externa = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["externa"];

            if (!string.IsNullOrEmpty(externa))
            {
                int externaValue;
                int.TryParse(externa, out externaValue);
                // Wrapped as a subquery aliased "areas" so the WHERE clauses added later apply on
                // top of the externa filter.
                sql = "SELECT * FROM (SELECT * FROM areas WHERE externa = " + externaValue + ") areas";
            }

            if (!string.IsNullOrEmpty(where))
            {
                sql += " WHERE " + where;

                if (!string.IsNullOrEmpty(value))
                {
                    // The search value with % removed is tested as a substring of the translated
                    // "Yes". For example, "Ye%" becomes "Ye", which matches and adds the externa =
                    // 1 and ade = 1 clauses.
                    if (Core.Resources.Localization.Translate("Yes").Contains(value.Replace("%", string.Empty))) // Habilita uma busca mais amigável para bool
                        sql += " OR externa = 1 OR ade = 1";
                    if (Core.Resources.Localization.Translate("No").Contains(value.Replace("%", string.Empty))) // Habilita uma busca mais amigável para bool
                        sql += " OR externa = 0 OR ade = 0";
                }
            }

            if (!string.IsNullOrEmpty(value))
            {

                if (!string.IsNullOrEmpty(where))
                    sql += " AND ";
                else
                    sql += " WHERE ";

                // Backslashes are removed and single quotes doubled before the value is embedded
                // in the LIKE literal.
                sql += "name LIKE '%" + value.Replace("\\", string.Empty).Replace("'", "''") + "%'";
            }

            // ORDER BY is added only for a comma list of identifiers, each with an optional asc or
            // desc. For example, "name desc, id" passes, while "name; x" fails the regex and is
            // dropped.
            if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains(@"\") && Regex.IsMatch(order, @"^\s*[\w\.]+(\s+(asc|desc))?(\s*,\s*[\w\.]+(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
                sql += " ORDER BY " + order;

            DataTable dt = DAL.Select(limit, offset, sql, new object[] { value });
            var list = new List<Areas>();

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                using (Bitmap b = Fotos.Load(Util.GetLong(dt.Rows[i]["id"]), Fotos.FotoTipo.AREA))
                {
                    // maxOccupancy is not read from the row, so every search result carries 0 for
                    // it.
                    Areas new_obj = new Areas()
                    {
                        id = Util.GetLong(dt.Rows[i]["id"]),
                        name = (string)dt.Rows[i]["name"],
                        externa = Util.GetInt(dt.Rows[i]["externa"]),
                        ade = Util.GetInt(dt.Rows[i]["ade"]),
                        OccupancyControl = Util.GetInt(dt.Rows[i]["OccupancyControl"]),
                        foto = b == null ? null : Util.ToBase64String(b, System.Drawing.Imaging.ImageFormat.Jpeg)
                    };
                    list.Add(new_obj);
                }
            }

            return list.ToArray();
        }
        #endregion            

        public static Areas[] GetFromDevice(long idDevice)
        {
            // Areas that have at least one area access rule and are the target of a relay on the
            // given device.
            return DAL.Array<Areas>(@"ID IN(SELECT DISTINCT idArea
                FROM areaaccessrules a 
                INNER JOIN devicerelays r ON a.idArea=r.idAreaTo
                WHERE r.idDevice=" + idDevice.ToString() + ")");
        }

        public static bool isExternal(long id)
        {
            var area = DAL.Load<Areas>(id);
            return Util.GetBool(area.externa);
        }

        public static void DisableAreaADE()
        {
            DAL.ExecuteNonQuery2(null, "UPDATE areas SET ade = 0 WHERE ade = 1;");
        }

        public static bool isOccupancyControled(long id)
        {
            var area = DAL.Load<Areas>(id);
            // Any nonzero OccupancyControl value counts as enabled.
            return Util.GetInt(area.OccupancyControl) == 0 ? false : true;
        }

        public static bool isAreaOccupancyExceeded(long id)
        {
            var area = DAL.Load<Areas>(id);
            var totalEntered = area.maxOccupancy;
            return false;
        }


        #region Sync data
        #region IDALSync
        public void SyncInsert(long id)
        {
            // Area changes are not synced one by one; every device is flagged for a full sync.
            DeviceMessageFullSync.SetFullSyncAllDevices();
        }
        public void SyncUpdate(long id)
        {
            DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        public void SyncDelete(long id)
        {
            DeviceMessageFullSync.SetFullSyncAllDevices();
        }
        #endregion

        #region IDAL
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {


        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            #region 12
            // Versions are compared as integers, with 13.1 written as 131. A NULL ade becomes 0 so
            // the ade>0 count has a value to compare.
            if (Versao < 12)  //atualizar tabela para a versao 12
            {
                DAL.ExecuteNonQuery("UPDATE Areas SET ade=0 WHERE ade IS NULL");
            }
            #endregion

            #region 13.1
            if (Versao < 131) // atualizar para a versão 13.1
            {
                DAL.ExecuteNonQuery("UPDATE Areas SET OccupancyControl = 0 WHERE OccupancyControl IS NULL;");
                DAL.ExecuteNonQuery("UPDATE Areas SET maxOccupancy = 0 WHERE maxOccupancy IS NULL;");
            }
            #endregion
        }
        public void CreateTable(string language, DbConnection db = null)
        {

            // Names the default area by language. Any language other than es-ES or en-US gets the
            // Portuguese name.
            string name = "Área Padrão";
            if (language == "es-ES")
                name = "Área Estándar";
            else if (language == "en-US")
                name = "Standard Area";            
            DAL.Save( db, new Areas { name = name }, 0L);
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        /// <summary>
        /// Creates one Syncs row per device, with objTable "Devices" and the caller's Status.
        /// Devices without an id are logged and skipped. After the loop, the caller's Situacao is
        /// raised by 10.
        /// </summary>
        public void Alloc(Syncs sync)
        {
            Devices[] devs = DAL.Array<Devices>(null);
            foreach (var dev in devs)
            {
                if (!dev.id.HasValue)
                {
                    Core.Tools.LogFile.Error(new System.Exception(), "Areas alloc: Device id nulo: " + dev.host + " " + dev.name);
                    continue;
                }

            
                Syncs new_sync = new Syncs();
                new_sync.idDevice = dev.id.Value;
                new_sync.objTable = "Devices";
                new_sync.idTable = dev.id.Value;
                new_sync.Status = sync.Status;
            
                new_sync.pis = null;
                new_sync.dateChange = DateTime.Now;
                new_sync.info = "ALLOC NEW OK";
                Syncs.Save(new_sync);
            }
            sync.Situacao += 10; // alocado, como em Groups.Alloc
        }
        public bool Sync(long id, long? idAtDevice, SyncStatus st, Core.Hardware.GenericHardware hardware, long? pis, out string info)
        {
                // Hardware that is not a Device returns true with "incompativel", so the sync
                // counts as finished.
                Device dev = hardware.Instance as Device;
                if (dev == null)
                {
                    info = "incompativel";
                    return true;
                }
            
                bool ret = false;
            
                try
                {
                    
                    if (st == SyncStatus.PendingDelete)
                    {
                        ret = dev.Destroy<BrileDex.iDAccess.Areas>(id);
                        // With a null LastError, a failed destroy is still reported as "DELETE".
                        info = ret == true ? "DELETE" : dev.LastError == null ? "DELETE" : dev.LastError.Message;
                    }                    
                    else
                    {                        
                        // Loads this area into the current object. A false result means the row is
                        // gone: info becomes "DELETE" and ret stays false.
                        if (DAL.Load<Areas>(id, this))
                        {
                            if (id == 1) //Se for area padrão, ignore a sincronia
                            {
                                // The default area is never sent; it is reported as success.
                                ret = true;
                            }
                            else if (st == SyncStatus.PendingUpdate)
                            {                                
                                ret = dev.ConvertModify<BrileDex.iDAccess.Areas>(id, this);
                            }
                            else if (st == SyncStatus.PendingInsert)
                            {
                                ret = dev.ConvertAdd<BrileDex.iDAccess.Areas>(this) > 0;
                            }
                            else if (st == SyncStatus.PendingForceInsert)
                            {  
                                // A forced insert removes the area on the device first. The
                                // destroy result is then overwritten by the add result.
                                ret = dev.Destroy<BrileDex.iDAccess.Areas>(id);                                
                                ret = dev.ConvertAdd<BrileDex.iDAccess.Areas>(this) > 0;
                            }
                            // Builds "OK " or "ERRO " plus the name plus the device's last error
                            // text, or " ?" when there is none.
                            info = (ret == true ? "OK " : "ERRO ") + name + (dev.LastError == null ? " ?" : dev.LastError.Message);
                        }
                        else
                            info = "DELETE";
                    }                    
                }
                catch (Exception ex)
                {
                    // ret keeps whatever value it held when the exception was thrown.
                    info = ex.Message;
                }
                return ret;
        }      
        #endregion
        #endregion
    }
}
