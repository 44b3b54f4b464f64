/*
 * Maps the access-control tables to classes through the DAL attributes: day-by-day schedules,
 * links from schedules and user types to access rules, credits with their areas and users, and
 * credit types. Each CreateTable seeds its default rows, and the DAL calls back into Validate,
 * CanDelete, SaveComplete and LoadComplete around each save, delete or load. Inserting, updating
 * or deleting a schedule or a schedule-rule link requests a full sync of all devices.
 * Scheduls.Sync then writes one schedule to a device as a time zone with one time span per active
 * day, followed by its rule links. Credits keep their area and user links in separate tables,
 * which are rewritten after a save and read back after a load.
 */
using BrileDex.Core;
using BrileDex.Core.Hardware;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Collections.Concurrent;

namespace BrileDex.iDSecure.Access
{
    #region AccessRule

    /// <summary>
    /// With these MySQL foreign keys, deleting an access rule or a schedule cascades to the
    /// matching link rows here.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkSchedulAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION," +
"\r\nCONSTRAINT `fkSchedulAccessRules2` FOREIGN KEY(`idSchedul`) REFERENCES `scheduls` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class SchedulAccessRules : IDALCheck, IConvertDevice<Access_Rule_Time_Zones>, IDALSync
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void CreateTable(string language, DbConnection db = null)
        {
            // Seeds the link between access rule 1 and schedule 1, the default rows the other
            // CreateTable methods create. Under the foreign keys, both rows must already exist.
            SchedulAccessRules def = new SchedulAccessRules()
            {
                idAccessRule = 1,//Padrao = 1
                idSchedul = 1//Padrao = 1
            };
            DAL.Save(db, def);
        }
        public void CreateIndexes(DbConnection db = null)
        {
        }

        #region -- Properties --
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idAccessRule { get; set; }

        [Column]
        public long idSchedul { get; set; }


        public AccessRules AccessRule
        {
            get
            {
                return null;
            }
        }
        public Scheduls Schedul
        {
            get
            {
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Ids are copied unchanged, so the device's time-zone ids are the database schedule ids,
        /// which Scheduls.ConvertDevice also uses.
        /// </summary>
        public Access_Rule_Time_Zones ConvertDevice()
        {
            Access_Rule_Time_Zones result = new Access_Rule_Time_Zones();
            
            result.access_rule_id = this.idAccessRule;
            
            result.time_zone_id = this.idSchedul;

            return result;
        }

        /// <summary>
        /// The changed id is ignored: any change to a link flags every device for a full sync
        /// instead of sending that one row.
        /// </summary>
        public void SyncInsert(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        public void SyncUpdate(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        public void SyncDelete(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }
    }
    #endregion

    #region -- Schedul --
    [Table]
    public class Scheduls : DALobject, IDALCheck, IDAL, IConvertDevice<Time_Zones>, IDALSync,ISendSync
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void CreateTable(string language, DbConnection db = null)
        {
            // Any language other than es-ES or en-US keeps the Portuguese default name.
            string Name = "Horário Padrão";
            if (language == "es-ES")
                Name = "Horario Estándar";
            else if (language == "en-US")
                Name = "Standard Schedule";

            Scheduls def = newPadrao(Name);
            DAL.Save(db, def);
        }
        public void CreateIndexes(DbConnection db = null)
        {
        }

        #region -- Properties --
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }

        /// <summary>
        /// Each day is a pair of seconds since midnight. A day counts as active only when its end
        /// is greater than its start, which is the test used by both WhereNow and Send.
        /// </summary>
        [Column]
        public int sundayStart { get; set; }

        [Column]
        public int sundayEnd { get; set; }

        [Column]
        public int mondayStart { get; set; }

        [Column]
        public int mondayEnd { get; set; }

        [Column]
        public int tuesdayStart { get; set; }

        [Column]
        public int tuesdayEnd { get; set; }

        [Column]
        public int wednesdayStart { get; set; }

        [Column]
        public int wednesdayEnd { get; set; }

        [Column]
        public int thursdayStart { get; set; }

        [Column]
        public int thursdayEnd { get; set; }

        [Column]
        public int fridayStart { get; set; }

        [Column]
        public int fridayEnd { get; set; }

        [Column]
        public int saturdayStart { get; set; }

        [Column]
        public int saturdayEnd { get; set; }
        
        public override string TAG
        {
            get{
                return name;
            }
        }

        #endregion

        #region --Functions--
        static public Scheduls newPadrao(string cName)
        {
            // 86399 is 23:59:59 in seconds. With every start left at 0, the default schedule
            // covers each whole day.
            int iDay = 86399;
            Scheduls def = new Scheduls()
            {
                name = cName,
                sundayEnd = iDay,
                mondayEnd = iDay,
                tuesdayEnd = iDay,
                wednesdayEnd = iDay,
                thursdayEnd = iDay,
                fridayEnd = iDay,
                saturdayEnd = iDay
            };
            return def;
        }

        /// <summary>
        /// Retorna a parte da condição WHERE de acordo com o horario atual
        /// </summary>
        /// <returns></returns>
        static public string WhereNow
        {
            get
            {
                // The cast applies to TotalMinutes before the multiply, so the time is rounded
                // down to a whole minute. For 14:30:45, TotalMinutes is 870.75, which becomes 870
                // and then 52200 seconds.
                int iDay = (int)DateTime.Now.TimeOfDay.TotalMinutes * 60;
                switch (DateTime.Now.DayOfWeek)
                {
                    case DayOfWeek.Sunday:
                        // The caller's SQL must alias the schedule table as h. The first test
                        // skips days whose end is not after their start, so such days never match.
                        return "h.SundayEnd>h.SundayStart AND h.SundayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.SundayEnd";
                    case DayOfWeek.Monday:
                        return "h.MondayEnd>h.MondayStart AND h.MondayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.MondayEnd";
                    case DayOfWeek.Tuesday:
                        return "h.TuesdayEnd>h.TuesdayStart AND h.TuesdayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.TuesdayEnd";
                    case DayOfWeek.Wednesday:
                        return "h.WednesdayEnd>h.WednesdayStart AND h.WednesdayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.WednesdayEnd";
                    case DayOfWeek.Thursday:
                        return "h.ThursdayEnd>h.ThursdayStart AND h.ThursdayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.ThursdayEnd";
                    case DayOfWeek.Friday:
                        return "h.FridayEnd>h.FridayStart AND h.FridayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.FridayEnd";
                    case DayOfWeek.Saturday:
                        return "h.SaturdayEnd>h.SaturdayStart AND h.SaturdayStart<=" + iDay.ToString() + " AND " + iDay.ToString() + "<=h.SaturdayEnd";
                    default:
                        // DayOfWeek has only the seven cases above, so this branch is not reached.
                        // "0" is a condition that matches no row.
                        return "0";
                }
            }
        }

        #endregion

        public override string ToString()
        {
            return name;
        }
        public Time_Zones ConvertDevice()
        {
            Time_Zones result = new Time_Zones();
            
            // id.Value throws when id is null, so this must only run on a record that has been
            // saved.
            result.id = this.id.Value;
            result.name = this.name;

            return result;
        }

        /// <summary>
        /// Id 1 is the seeded default schedule and cannot be edited. For a new record, id falls
        /// back to 0, so the name check compares against every stored schedule.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            long id = Util.GetLong(this.id, 0);
            if (this.id == 1)//Não pode alteradar o id 1 que é padrão
                throw new DALException("Não é possível alterar o horário padrão");
            
            // The name is bound as parameter @value1. The id is excluded so that re-saving a
            // record under its own name passes.
            if (DAL.Count<Scheduls>("id<>" + id.ToString() + " and name=@value1", name) > 0)
                throw new DALException("Já existe um horário cadastrado com este nome");
        }
        public void CanDelete(long id, long idOperator)
        {
            if (id == 1)//Não pode excluir o id 1 que é padrão
                throw new DALException("Não é possível excluir o horário padrão");
        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {

        }
        public void LoadComplete(int level = 0)
        {

           
        }

        public void SyncInsert(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        public void SyncUpdate(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        public void SyncDelete(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        #region --IDALSync--
        /// <summary>
        /// Adds one Syncs row per device, with objTable "Devices" and idTable set to that device's
        /// id, and copies the status of the incoming sync. Devices without an id are logged and
        /// skipped. Afterwards the incoming sync's Situacao is raised by 10.
        /// </summary>
        public void Alloc(BrileDex.iDSecure.db.Syncs sync)
        {
            var ls = DAL.List<Devices>();
            foreach (var dev in ls)
            {
                if (dev.id == null)
                {
                    Core.Tools.LogFile.Error(new Exception(), "Scheduls alloc: Device id nulo: " + dev.host + " " + dev.name);
                    continue;
                }
                Syncs newSync = new Syncs()
                {
                    idDevice = dev.id.Value,
                    objTable = "Devices",
                    idTable = dev.id.Value,
                    Status = sync.Status,
                    pis = null,
                    dateChange = DateTime.Now,
                    info = "ALLOC NEW OK"
                };
                Syncs.Save(newSync);
            }
            sync.Situacao += 10;
        }

        /// <summary>
        /// Returns true when the hardware is not a Device, so that sync entry ends with info
        /// "incompativel". For any status other than delete, the schedule is reloaded from the
        /// database into this instance first. If the row is gone, the result is false with info
        /// "DELETE".
        /// </summary>
        public bool Sync(long id, long? idAtDevice, SyncStatus st, GenericHardware hardware, long? pis, out string info)
        {
            Device dev = hardware.Instance as Device;
            if (dev == null)
            {
                info = "incompativel";
                return true;
            }
            bool bOk = false;

            try
            {

                if (st == SyncStatus.PendingDelete)
                {
                    bOk = dev.Destroy<Time_Zones>(id);
                    // A failed destroy with no LastError still reports "DELETE".
                    info = bOk ? "DELETE" : dev.LastError == null ? "DELETE" : dev.LastError.Message;
                }
                else
                {
                    if (DAL.Load<Scheduls>(id, this))
                    {

                        // The default schedule 1 is never added or modified on the device. It
                        // counts as success, and Send then transfers only its rule links.
                        if (id == 1)
                        {
                            bOk = true;
                        }
                        else if (st == SyncStatus.PendingUpdate)
                            bOk = dev.ConvertModify(id, this);
                        else if (st == SyncStatus.PendingInsert)
                            bOk = dev.ConvertAdd(this) > 0;
                        else if (st == SyncStatus.PendingForceInsert)
                        {
                            // The destroy result is overwritten, so only the re-add decides
                            // success.
                            bOk = dev.Destroy<Time_Zones>(id);
                            bOk = dev.ConvertAdd(this) > 0;
                        }

                        if (bOk)
                        {
                            // The "1" restricts the rule links sent to access rule 1.
                            Send(dev, "1");
                        }
                        // Builds the info text from the outcome, the schedule name and the
                        // device's last error message, or " ?" when there is none.
                        info = (bOk ? "OK " : "ERRO ") + name + (dev.LastError == null ? " ?" : dev.LastError.Message);
                    }
                    else
                        info = "DELETE";   
                }
            }
            catch (Exception e)
            {
                // The exception message becomes the info text, and the result is whatever bOk held
                // when the exception was thrown.
                info = e.Message;
            }
            return bOk;
        }

        /// <summary>
        /// For schedules above 1: first makes sure the time zone exists on the device. Then deletes
        /// every time span of that zone and re-adds one span per active day, each with only that
        /// day's flag set. Deleting before adding keeps old spans from staying behind. For example,
        /// Monday 28800..64800 becomes a span from 08:00 to 18:00 with mon=1, while a day whose
        /// start and end are both 0 gets no span.
        /// </summary>
        internal void Send(Device dev,string cRules)
        {
            if (id > 1)
            {
                dev.LoadOrSet(id.Value, this.ConvertDevice());
                dev.Command<ObjectResult>("destroy_objects", "{\"object\":\"time_spans\",\"where\":{\"time_spans\":{\"time_zone_id\":" + id + "}}}");
                var lst = new List<Time_Spans>();
                if (sundayEnd > sundayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = sundayStart, end = sundayEnd, sun = 1 });

                if (mondayEnd > mondayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = mondayStart, end = mondayEnd, mon = 1 });

                if (tuesdayEnd > tuesdayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = tuesdayStart, end = tuesdayEnd, tue = 1 });

                if (wednesdayEnd > wednesdayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = wednesdayStart, end = wednesdayEnd, wed = 1 });

                if (thursdayEnd > thursdayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = thursdayStart, end = thursdayEnd, thu = 1 });

                if (fridayEnd > fridayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = fridayStart, end = fridayEnd, fri = 1 });

                if (saturdayEnd > saturdayStart)
                    lst.Add(new Time_Spans() { time_zone_id = id.Value, start = saturdayStart, end = saturdayEnd, sat = 1 });

                dev.AddRange(lst.ToArray());
            }
            // cRules is placed straight into the IN list, so it must be a comma-separated list of
            // numeric rule ids such as "1". The links are sent for any schedule id, including 1.
            var cvs = DAL.Array<SchedulAccessRules>("idSchedul="+id+" AND idAccessRule IN("+cRules+")");
            dev.ConvertAddRange(cvs, false);
        }


        #endregion --IDALSync--
    }
    #endregion
    #region -- TypeAccessRules --
    /// <summary>
    /// These foreign keys cascade deletes of an access rule or a user type to the rows here.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkTypeAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION," +
"\r\nCONSTRAINT `fkTypeAccessRules2` FOREIGN KEY(`idType`) REFERENCES `UserTypes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class TypeAccessRules : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }
        public void CreateTable(string language, DbConnection db = null)
        {
            // Seeds the link between access rule 1 and user type 1, the default rows.
            TypeAccessRules def = new TypeAccessRules()
            {
                idAccessRule = 1,//Padrao = 1
                idType = 1//Padrao = 1
            };
            DAL.Save(db, def, 0, false, true);
        }
        public void CreateIndexes(DbConnection db = null)
        {
        }

        #region -- Properties --
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idAccessRule { get; set; }

        [Column]
        public long idType { get; set; }

        [Column]
        public bool? isEscort { get; set; }


#endregion

#region -- Navigators --
        public AccessRules AccessRule
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Casts the stored number to UserTypeID. A C# enum cast also accepts numbers that have no
        /// named member.
        /// </summary>
        public UserTypeID Type
        {
            get
            {
                return (UserTypeID)idType;
            }
        }
#endregion
        }
#endregion
    #region --Credits--
    [Table(ConstraintMySQL = "CONSTRAINT `fkCreditAreas_Credits` FOREIGN KEY (`idCredit`) REFERENCES `Credits` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]

    public class CreditAreas 
    {
        #region -- Properties --

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idCredit { get; set; }
        
        [Column]
        public long idArea { get; set; }
        #endregion -- Properties --

        /// <summary>
        /// Makes the stored areas of one credit equal to values. Each row is saved with the credit
        /// id filled in when it is new or has none. The ids of rows whose save returned a positive
        /// result are kept, and every other row of that credit is deleted. A null credit id does
        /// nothing. Null or empty values delete all of the credit's areas.
        /// </summary>
        public static void Set(long? _idCredit, long idOperator, CreditAreas[] values)
        {
            if (!_idCredit.HasValue)
                return;

            string where = "";
            int n;
            if (values != null)
                for (n = 0; n < values.Length; n++)
                {
                    if (!values[n].id.HasValue || values[n].idCredit == 0)
                        values[n].idCredit = (int)_idCredit.Value;

                    if (DAL.Save(values[n],idOperator, true) > 0)
                        where += values[n].id.ToString() + ",";
                }
            if (where.Length > 0)
                where = " AND NOT id IN(" + where.Substring(0, where.Length - 1) + ")";

            DAL.ExecuteNonQuery("DELETE FROM CreditAreas WHERE idCredit=" + _idCredit + where);
        }
    }

    [Table]
    public class Credits : DALobject, IDAL, IDALEnable, IListResult<Credits>
    {
        /// <summary>
        /// Not columns. Only Search fills these, from count subqueries, to show the number of
        /// linked users and areas.
        /// </summary>
        public int nUsers = 0, nAreas = 0;

        #region -- Properties --
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column(100)]
        public string name { get; set; }
        [Column]
        public string start { get; set; }

        [Column]
        public string end { get; set; }
        /// <summary>
        /// Not columns. These id arrays are the input SaveComplete writes to the link tables, and
        /// LoadComplete fills them back in.
        /// </summary>
        public long[] users { get; set; } 

        [DataMember(EmitDefaultValue = false)]
        public Users[] usersList { get; set; } 

        public long[] areas { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Areas[] areasList { get; set; } 
        
        public override string TAG
        {
            get
            {
                return  name;
            }
        }
        /// <summary>
        /// Static, so the flag is shared by every instance. It changes only when Refresh runs.
        /// </summary>
        public static bool hasEnable { get; private set; }

        void IDALEnable.Refresh()
        {
            hasEnable = DAL.Count<Credits>(true) > 0;
            if (hasEnable)
                Tools.Logger.AddLog("Controle de Creditos ATIVADO!");

        }
        #endregion

        #region --Functions--
        public void Validate(DbConnection db = null)
        {

        }
        public void CanDelete(long id, long idOperator)
        {

        }
        /// <summary>
        /// A full save always rewrites both link tables, clearing them when the array is null. A
        /// partial update touches a table only when its array was supplied. Links are deleted and
        /// then inserted again, and id.Value requires the credit to have been saved already.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (!isPathUpdate || areas != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM CreditAreas WHERE idCredit=" + id.ToString());
                if (areas != null)
                {
                    for (int it = 0; it < areas.Length; it++)
                    {
                        DAL.Save(new CreditAreas { idCredit = this.id.Value, idArea = areas[it] }, idOperator);
                    }
                }
            }

            if (!isPathUpdate || users != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM UserCredits WHERE idCredit=" + id.ToString());
                if (users != null)
                {
                    for (int it = 0; it < users.Length; it++)
                    {
                        DAL.Save(new UserCredits { idCredit = this.id.Value, idUser = users[it] }, idOperator);
                    }
                }
            }
        }
        public void LoadComplete(int level = 0)
        {
            // Loads the full Areas and Users rows through subqueries on the link tables, then
            // derives the id arrays from them, so both forms stay consistent after a load.
            areasList = DAL.List<Areas>("id in (SELECT idArea FROM CreditAreas WHERE idCredit = " + id.ToString() + ")").ToArray();
            areas = areasList.Select(a => a.id.Value).ToArray();

            usersList = DAL.Array<Users>("id IN(SELECT idUser FROM UserCredits WHERE idCredit=" + id.ToString() + ")");
            users = usersList.Select(u => u.id.Value).ToArray();

            
        }
        public Credits[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            // Each row also carries the counts of linked users and areas, read back below as
            // nUsers and nAreas.
            string sql = @"SELECT *, (select count(1) from UserCredits where idCredit=Credits.id) nUsers, (select count(1) from CreditAreas where idCredit=Credits.id) nAreas FROM Credits";

            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;
            // An order value containing a quote or a backslash is dropped without error, and the
            // query runs unsorted.
            if (!string.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains(@"\"))
                sql += " ORDER BY " + order;

            DataTable dt = DAL.Select(limit, offset, sql, value);

            List<Credits> lc = new List<Credits>();
            // Only id, name and the two counts are filled. start, end and the link arrays stay
            // empty in search results.
            for (int n = 0; n < dt.Rows.Count; n++)
                lc.Add(new Credits { id = Util.GetLong(dt.Rows[n]["id"],0), name = (string)dt.Rows[n]["name"],
                    nUsers = Util.GetInt(dt.Rows[n]["nUsers"], 0),
                    nAreas = Util.GetInt(dt.Rows[n]["nAreas"], 0)
                });
            return lc.ToArray();
        }
        #endregion
    }

    #region -- CreditTypeAccessRules --

    [Table(ConstraintMySQL = "\r\nCONSTRAINT `fkCreditTypeAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION," +
"\r\nCONSTRAINT `fkCreditTypeAccessRules2` FOREIGN KEY(`idCreditType`) REFERENCES `creditTypes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class CreditTypeAccessRules : DALobject, IDAL
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idAccessRule { get; set; }

        [Column]
        public long idCreditType { get; set; }



        public override string TAG
        {
            get
            {
                return "idAccessRule: "+idAccessRule.ToString()+" idCreditType:"+ idCreditType.ToString();
            }
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void Validate(DbConnection db = null)
        {
        }
    }
    #endregion
    [Table]
    public class CreditTypes : DALobject, IDAL, IListResult<CreditTypes>
    {
        /// <summary>
        /// These backing fields give a new instance the defaults maxQtyDaily 1, enabled true and
        /// monetaryValue 0 until a value is set or loaded.
        /// </summary>
        private decimal monetaryValueDefaultValue = 0;
        private int maxQtyDailyDefaultValue = 1;
        private bool enabledDefaultValue = true;

        #region -- Properties --
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column(100)]
        public string name { get; set; }
        [Column()]
        public int maxQtyDaily { 
            get => maxQtyDailyDefaultValue; 
            set => maxQtyDailyDefaultValue = value; 
        }

        [Column]
        public bool enabled
        {
            get => enabledDefaultValue;
            set => enabledDefaultValue = value;
        }

        [Column]
        public decimal monetaryValue
        {
            get => monetaryValueDefaultValue;
            set => monetaryValueDefaultValue = value;
        }

        public override string TAG
        {
            get
            {
                return name+" "+ maxQtyDaily.ToString() +" "+enabled.ToString(); 
            }
        }
        #endregion -- Properties --

        #region --Functions--
        public void CanDelete(long id, long idOperator)
        {
            // A credit type referenced by any log row cannot be deleted. Otherwise its
            // CreditTypeUsers rows are removed here, before the type itself, even though this is
            // the pre-delete check.
            if (Util.GetInt(DAL.ExecuteScalar("SELECT count(1) from logs where idCreditType = " + id), 0) > 0)
                throw new DALException(Core.Resources.Localization.Translate("RegCannotBeDeletedInUseAtLogs"));

            DAL.ExecuteNonQuery("DELETE FROM CreditTypeUsers WHERE idCreditType = " + id);
        }
        public void LoadComplete(int level = 0)
        {
        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }
        public void Validate(DbConnection db = null)
        {
            // Looks up a stored type with the same name through parameter @value1. A new record
            // has a null id, so any match rejects it, while an update may keep its own name.
            long id = Util.GetLong(DAL.ExecuteScalar("SELECT id from creditTypes where name = @value1", name), 0);
            if (id > 0 && id != this.id)
                throw new DALException(Core.Resources.Localization.Translate("NomeJaExiste"));
        }

        /// <summary>
        /// Reads its filters from the current WCF web request, so it must run inside a web
        /// operation where WebOperationContext.Current is set. A valid id parameter replaces the
        /// incoming where. selectedNames replaces it again, excluding those names, so it wins over
        /// id when both are present.
        /// </summary>
        public CreditTypes[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            string names = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["selectedNames"];
            string id = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id"];
            long idValue;
            if (!string.IsNullOrEmpty(id) && long.TryParse(id, out idValue))
                where = "id = " + idValue;
            if (!string.IsNullOrEmpty(names))
                where = "name NOT IN(" + QuoteNames(names) + ") ";

            return DAL.Array<CreditTypes>(where, order, limit, offset, value);
        }

        /// <summary>
        /// Splits on commas, trims spaces and surrounding quotes, and escapes each name:
        /// backslashes are doubled on MySQL and single quotes are doubled everywhere. The result is
        /// a quoted list, so "a, 'b'" gives 'a','b'. A name that itself contains a comma is split
        /// into two.
        /// </summary>
        private static string QuoteNames(string names)
        {
            return string.Join(",", names.Split(',').Select(n => "'" + n.Trim().Trim('\'', '"').Replace("\\", DAL.IsMySql ? "\\\\" : "\\").Replace("'", "''") + "'"));
        }
        #endregion --Functions--
    }
    #endregion
}
