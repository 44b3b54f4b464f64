/*
 * Extends the stored device record with validation, sync hooks and a full configuration push.
 * Validate compares the edited device with its saved copy and blocks a vehicleControl change while
 * rules of the old kind still list the device. The three sync callbacks forward the device id to
 * the NewSync device queue, and insert and update also flag a full sync and may signal the
 * employer task. SendAllData rebuilds areas, portals, rules, groups, visitors and schedules on an
 * iDAccess device, selects the users, cards and templates to send, and hands them to
 * Hardware.SendAllUser with the collected rule and group ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Access.NewSync;
using System.Data;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Combines the db.Devices record with the IDALSync callbacks that the data layer invokes after
    /// inserts, updates and deletes.
    /// </summary>
    [Table()]
    public class Devices: db.Devices, db.IDALSync
    {
        /// <summary>
        /// Runs base validation first, then checks only existing devices; a vehicleControl change
        /// throws a DALException if a rule of the previous type still references this device.
        /// </summary>
        public override void Validate(System.Data.Common.DbConnection db = null)
        {
            base.Validate(db);

            // A null id means the record has not been saved yet, so there is no stored copy to
            // compare and no rule can reference it.
            if (id == null) return;

            // devSrc holds the value saved before this edit, while this object's vehicleControl
            // holds the edited one.
            var devSrc = DAL.Load<Devices>(Convert.ToInt64(id));

            if (devSrc.vehicleControl != vehicleControl)
            {
                var act = string.Empty;
                var idtype = -1;

                // The stored mode picks the rules to check: a device that was not vehicle
                // controlled is checked against idType 1 rules, one that was is checked against
                // idType 2. For example, turning vehicleControl on for a device listed in two
                // idType 1 rules throws on the first match.
                if (!devSrc.vehicleControl)
                {
                    idtype = 1;
                    act = "AccessRulesUsingThisDeviceError";
                }
                else
                {
                    idtype = 2;
                    act = "VehicleRulesUsingThisDeviceError";
                }

                var rules = DAL.List<AccessRules>("idType=" + idtype.ToString());
                foreach (var rule in rules)
                {
                    // Each rule is completed before its devices list is searched for this device's
                    // id.
                    rule.LoadComplete();
                    if (rule.devices.Contains(Convert.ToInt64(id)))
                        throw new DALException(Localization.Translate(act));
                }
            }
        }

        /// <summary>
        /// After an insert the device is queued in NewSync, marked for full sync, and then may
        /// trigger the employer task.
        /// </summary>
        public void SyncInsert(long id)
        {
            NewSync.Devices.AddDevice(id);
            DeviceMessageFullSync.SetFullSyncDevices(id);
            SignalEmployer();
        }

        /// <summary>
        /// Same steps as SyncInsert, using the update call of the NewSync queue.
        /// </summary>
        public void SyncUpdate(long id)
        {
            NewSync.Devices.UpdateDevice(id);
            DeviceMessageFullSync.SetFullSyncDevices(id);
            SignalEmployer();
        }

        // REP cadastrado ou alterado recebe o empregador (tarefa "employer" do módulo de ponto)
        void SignalEmployer()
        {
            // Acts only when Config.UseREP is on and the model is iDClass or iDX; any other model
            // leaves the employer task unset.
            if (Config.UseREP && (Modelo == BrileDex.iDAccess.DeviceModels.iDClass || Modelo == BrileDex.iDAccess.DeviceModels.iDX))
                SyncTask.Set("employer");
        }

        /// <summary>
        /// Removal only dequeues the device; unlike insert and update, it neither flags a full sync
        /// nor signals the employer task.
        /// </summary>
        public void SyncDelete(long id)
        {
            NewSync.Devices.RemoveDevice(id);
        }

        /// <summary>
        /// Returns false only when the device has no area relays; every other normal exit returns
        /// true, while an invalid iDBlock setup throws.
        /// </summary>
        protected override bool SendAllData()
        {

            // l collects progress text step by step; the rules, groups and visitors part is
            // written with AddLog.
            var l = "?";
            // permuser gets the id of each rule sent, and permgroup gets each group with at least
            // one of those rules plus the visitor group; both go to SendAllUser.
            var permuser = new List<long>();
            var permgroup = new List<long>();//Permissões do grupo!

            DataSet ds;

            // An iDAccess device gets its full configuration rebuilt; any other hardware only gets
            // users, cards and templates, which may be narrowed by a DeviceAccessRules row.
            var dev = Hardware.Instance as iDAccess.Device;
            if (dev != null)
            {
                // Contingency mode loads only users with contingency=1 plus their cards,
                // templates, groups and user rules, in the same table order as the normal branch,
                // so table 0 is Users.
                if (Tools.Config.Mode == iDAccess.Device.OnlineMode.Contingency)
                {
                    ds = DAL.Fill("SELECT * FROM Users WHERE contingency=1;" +
                        "\r\nSELECT * FROM Cards WHERE idUser IN (SELECT id FROM Users WHERE contingency=1);" +
                        "\r\nSELECT * FROM Templates WHERE idUser IN (SELECT id FROM Users WHERE contingency=1);" +
                        "\r\nSELECT * FROM UserGroups WHERE idUser IN (SELECT id FROM Users WHERE contingency=1);" +
                        "\r\nSELECT * FROM UserAccessRules WHERE idUser IN (SELECT id FROM Users WHERE contingency=1)");
                }
                else
                {
                    // Limits idType 1 users to a dateLimit no more than five days back, written in
                    // the dialect of the active database; if none of the three checks matches, the
                    // filter stays empty and every idType 1 user is included.
                    var addressAnotherDev = "";
                    if (DAL.IsSQLite)
                    {
                        addressAnotherDev = " AND date(dateLimit) > date('now', 'localtime', '-5 day') ";
                    }
                    else if (DAL.IsMySql)
                    {
                        addressAnotherDev = " AND date(dateLimit) > DATE_ADD(CURDATE(), INTERVAL -5 DAY) ";
                    }
                    else if (DAL.IsMsSql)
                    {
                        addressAnotherDev = " AND dateLimit >= DATEADD(day,-5, GETDATE()) ";
                    }

                    // Selects active idType 0 users (inativo = 0) and the date-filtered idType 1
                    // users, and repeats the same user condition as a subquery for cards,
                    // templates, groups and user rules.
                    ds = DAL.Fill("select * from Users where (idType = 0 and inativo = 0) or (idType = 1 " + addressAnotherDev + ");" +
                        "SELECT * FROM Cards " +
                        "where idUser in (select id from Users where (idType = 0 and inativo = 0) or (idType = 1 " + addressAnotherDev + "));" +
                        "SELECT * FROM Templates " +
                        "where idUser in (select id from Users where (idType = 0 and inativo = 0) or (idType = 1 " + addressAnotherDev + "));" +
                        "SELECT * FROM UserGroups " +
                        "where idUser in (select id from Users where (idType = 0 and inativo = 0) or (idType = 1 " + addressAnotherDev + "));" +
                        "SELECT * FROM UserAccessRules " +
                        "where idUser in (select id from Users where (idType = 0 and inativo = 0) or (idType = 1 " + addressAnotherDev + "));");
                }

                // Lists each relay of this device with its destination area, ordered by reader, so
                // the portal ids follow reader numbers.
                var sqlarearule = @"SELECT a.id, a.name, r.idAreaFrom, r.idAreaTo, r.reader, r.relay, r.timeout, r.urn 
FROM areas a INNER JOIN devicerelays r ON a.id = r.idAreaTo 
WHERE r.idDevice=" + id + " ORDER BY r.reader";

                var dt = DAL.Select(sqlarearule);

                // With no relay rows there are no areas, so the push stops with false before
                // anything on the device is deleted.
                if (dt.Rows.Count == 0)
                {
                    AddLog("FULL " + name + ": Não há áreas disponiveis para o terminal");
                    return false;
                }

                // On a device that is not an iDBlock, all portal actions are cleared before the
                // loop re-adds one per relay.
                if (!IsiDBlock())
                {
                    l = "Excluindo Portal_Actions " + dev.TryDestroyAll<iDAccess.Portal_Actions>(true);
                }

                var tosql = "";


                // areas maps area id to the device object so each area is sent once even when
                // relays share it; tosql gathers the same ids as a comma list for the rule query.
                var areas = new Dictionary<long, iDAccess.Areas>();
                l = "Areas: ";

                foreach (DataRow r in dt.Rows)
                {
                    var area = r["idAreaTo"];
                    var areafrom = r["idAreaFrom"];

                    var oArea = new iDAccess.Areas();
                    // An area is created on the device only the first time its id appears. For
                    // rows (reader 1, area 5) and (reader 2, area 5), area 5 is sent once and
                    // tosql becomes "5,".
                    if (!areas.ContainsKey((long)area))
                    {
                        oArea = new iDAccess.Areas { id = (long)area, name = (string)r["name"] };
                        areas.Add(oArea.id, oArea);
                        dev.LoadOrSet((long)area, oArea);
                        l += oArea.name + ",";
                        tosql += area + ",";
                    }
                    else oArea = areas[(long)area];

                    // An iDBlock must have exactly one relay row, from which it builds portal 1
                    // (origin to destination) and portal 2 (the reverse); the urn flag only
                    // changes portal 2's name.
                    if (IsiDBlock())
                    {
                        if (dt.Rows.Count != 1) throw new Exception("Erro iDBlock");

                        iDAccess.Areas oAreaFrom;
                        if (!areas.ContainsKey((long)areafrom))
                        {
                            // The origin area is loaded from the database because the relay query
                            // returns only the destination area's name; a missing row aborts with
                            // an exception.
                            var areas2 = DAL.Load<Areas>((long)areafrom);

                            if (areas2 == null)
                                throw new Exception("Erro na área de origem");

                            oAreaFrom = new iDAccess.Areas { id = (long)areafrom, name = areas2.name };

                            areas.Add(oAreaFrom.id, oAreaFrom);
                            dev.LoadOrSet((long)areafrom, oAreaFrom);
                            l += oAreaFrom.name + ",";
                            tosql += areafrom + ",";
                        }
                        else oAreaFrom = areas[(long)areafrom];

                        dev.LoadOrSet(1, new iDAccess.Portals { name = "(Entrada) " + oArea.name, area_from_id = oAreaFrom.id, area_to_id = oArea.id });

                        dev.LoadOrSet(2, new iDAccess.Portals { name = "(Saída" + (Util.GetBool(r["urn"]) ? " e Urna" : "") + ") " + oAreaFrom.name, area_from_id = oArea.id, area_to_id = oAreaFrom.id });
                        // Skips the per-reader portal and action setup below, which the iDBlock
                        // path replaces with its two fixed portals.
                        continue;
                    }

                    var reader = Util.GetInt(r["reader"], 0);
                    var relay = Util.GetInt(r["relay"], 0);

                    // A portal whose id is the reader number, with the same area on both sides,
                    // and an action linking it to the relay are added, except on a Flex model
                    // whose serial contains "2/0".
                    if (!iDAccess.Device.IsFlex(Modelo) || !serial.Contains("2/0"))
                    {
                        dev.LoadOrSet(reader, new iDAccess.Portals { name = "TO: " + oArea.name, area_from_id = oArea.id, area_to_id = oArea.id });

                        dev.Add(new iDAccess.Portal_Actions { portal_id = reader, action_id = relay });
                    }
                }

                // In contingency mode, a device without contingency support has its Syncs rows set
                // to situacao 12 and stops here, after areas and portals are set but before rules.
                if (Tools.Config.Mode == iDAccess.Device.OnlineMode.Contingency && !Devices.hasContingency)
                {
                    Syncs.ExecuteNonQuery("UPDATE Syncs SET situacao=" + 12.ToString() + " WHERE idDevice=" + id);
                    return true;
                }

                // Drops the trailing comma; tosql is not empty here because the first relay row
                // always adds an area.
                tosql = tosql.Substring(0, tosql.Length - 1);

                var ruls = DAL.List<AccessRules>(@"SELECT DISTINCT ar.* 
FROM accessrules ar
INNER JOIN areaaccessrules aa ON ar.id = aa.idAccessRule 
WHERE aa.idArea IN(" + tosql + ")");
                // With no matching rules, the device keeps its previous rules, groups and time
                // zones because the deletions below have not run yet.
                if (ruls.Count == 0)
                {
                    AddLog("FULL " + name + ": Não há regras para as áreas no terminal");

                    UtilNotify.Set(name, name + ":Não há regras configuradas");
                    return true;
                }

                UtilNotify.Set(name, name + ": Definindo Regras", 3);

                // Old rules, groups, roles and time zones are removed before the new rules are
                // converted and added.
                l = "Excluindo Area_Access_Rules " + dev.TryDestroyAll<iDAccess.Area_Access_Rules>(true);
                l = "Excluindo Access_Rules " + dev.TryDestroyAll<iDAccess.Access_Rules>(true);
                l = "Excluindo User_Groups " + dev.TryDestroyAll<iDAccess.User_Groups>(true);
                l = "Excluindo User_Roles " + dev.TryDestroyAll<iDAccess.User_Roles>(true);
                l = "Excluindo Groups " + dev.TryDestroyAll<iDAccess.Groups>(true);

                l = "Excluindo Time_Zones " + dev.TryDestroyAll<iDAccess.Time_Zones>(true);

                l = "Regras: " + ruls.Count;

                dev.ConvertAddRange<iDAccess.Access_Rules>(ruls.ToArray(), true);

                tosql = "";

                var _accessandar = new List<iDAccess.Area_Access_Rules>();

                l = "\r\nRegras de Acesso:";


                #region regras

                // Each rule's id goes to tosql and permuser, and one area link is made for each of
                // its areas that is on this device; areas of other devices are skipped.
                foreach (var r in ruls)
                {
                    tosql += r.id + ",";
                    permuser.Add(r.id.Value);

                    l += "\r\n +" + r.name + ": ";

                    foreach (var id in DAL.ToArray<long>("SELECT idArea FROM areaaccessrules WHERE idAccessRule=" + r.id))
                    {
                        if (areas.ContainsKey(id))
                        {
                            l += areas[id].name + ", ";
                            _accessandar.Add(new iDAccess.Area_Access_Rules { area_id = id, access_rule_id = r.id.Value });
                        }
                    }
                }

                // From here on tosql holds rule ids, not area ids, and filters group rules,
                // visitor rules and schedules.
                tosql = tosql.Substring(0, tosql.Length - 1);

                l += " AREAS/RULES ids: " + tosql;

                dev.AddRange<iDAccess.Area_Access_Rules>(_accessandar, 250, false);

                #endregion

                UtilNotify.Set(name, name + ": Configurando Grupos", 4);

                #region grupos

                // Every group is sent, but only groups that have at least one of this device's
                // rules enter permgroup and the rules list.
                var lstGroup = DAL.List<db.Groups>();
                var rules = "";
                l += "\r\nGRUPOS: " + lstGroup.Count;
                foreach (var grp in lstGroup)
                {
                    dev.LoadOrSet(grp.id.Value, grp.ConvertDevice());

                    var groupar = DAL.Array<GroupAccessRules>("idGroup=" + grp.id + " AND idAccessRule IN(" + tosql + ")");

                    if (groupar.Length > 0)
                    {
                        permgroup.Add(grp.id.Value);
                        dev.ConvertAddRange<iDAccess.Group_Access_Rules>(groupar, true);
                        rules += grp.id + ",";
                    }
                }

                // Rules assigned to idType 1 are attached to an added group with id 1000 named
                // Visitantes, which also goes into lstGroup and permgroup.
                var vis = DAL.Array<TypeAccessRules>("idType=1 AND idAccessRule IN(" + tosql + ")");
                if (vis.Length > 0)
                {
                    l += "\r\nVISITOR: ";

                    var visiteors = new db.Groups { id = 1000, name = "Visitantes" };
                    lstGroup.Add(visiteors);
                    permgroup.Add(visiteors.id.Value);

                    l += "\r\n +Visitantes " + dev.LoadOrSet(1000, visiteors.ConvertDevice());
                    rules += visiteors.id + ",";
                    var setValidation = false;
                    foreach (var v in vis)
                    {
                        l += " Regra: " + v.idAccessRule;
                        dev.Set(new iDAccess.Group_Access_Rules { group_id = 1000, access_rule_id = v.idAccessRule });

                        // urn is true if any relay of this device has urn set, so it is the same
                        // for every visitor rule.
                        var deviceRelays = DAL.List<DeviceRelays>("idDevice = " + id);

                        bool urn = false;

                        foreach (var relay in deviceRelays)
                        {
                            if (relay.urn)
                            {
                                urn = true;
                            }
                        }

                        // Only the first visitor rule decides urn validation; later ones are
                        // logged and skipped, after their group rule has already been set.
                        if (setValidation)
                        {
                            Tools.Logger.AddLog("\r\n !Urna só permite um grupo de visitantes!!!");
                            continue;
                        }

                        setValidation = true;
                        // On a turnstile model with an urn relay, the first visitor rule gets
                        // validation 1; otherwise all rule validations on the device are cleared.
                        if (iDAccess.Device.IsCatraca(Modelo) & urn)
                        {
                            l += " URNA PARA VISITANTES";
                            dev.Set(new iDAccess.Access_Rule_Validations { validation_id = 1, access_rule_id = v.idAccessRule });
                        }
                        else
                        {
                            l += " SEM VALIDAÇÃO DE URNA";
                            dev.TryDestroyAll<iDAccess.Access_Rule_Validations>(false);
                        }
                    }
                }
                else if (iDAccess.Device.IsCatraca(Modelo))
                {
                    // A turnstile with no visitor rules also has its rule validations cleared.
                    l += "\r\n !CATRACA SEM VISITANTES"; dev.TryDestroyAll<iDAccess.Access_Rule_Validations>(false);
                }

                AddLog("FULL " + name + ":" + l);

                l = "FIM";

                #endregion

                // rules becomes a comma list of group ids without the trailing comma, and stays
                // empty if no group qualified.
                if (rules.Length > 0)
                    rules = rules.Substring(0, rules.Length - 1);

                l = "TIMES! ";

                var lstTime = DAL.List<Scheduls>();

                // Each schedule sends itself to the device, using tosql, the list of rule ids.
                foreach (var tm in lstTime)
                {
                    tm.Send(dev, tosql);
                }

                l = "TIMES: " + lstTime.Count;
            }
            else
            {
                // On non-iDAccess hardware the default is every user, card and template.
                var userlist = "SELECT * FROM Users;";
                var cardlist = "SELECT * FROM Cards;";
                var tmplatelist = "SELECT * FROM Templates;";

                // With a DeviceAccessRules row, only users who reach its rule through a group or
                // directly are selected; union all can repeat a user, so distinct and the IN
                // subqueries remove duplicates.
                var gar = DAL.LoadWhere<DeviceAccessRules>("idDevice = " + id);

                if (gar != null)
                {
                    userlist = "select distinct un.* from (" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserGroups ug on ug.idUser = u.id" +
                        "\r\ninner join GroupAccessRules gar on gar.idGroup = ug.idGroup" +
                        "\r\nwhere gar.idAccessRule = " + gar.idAccessRule +
                        "\r\n" +
                        "\r\nunion all" +
                        "\r\n" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserAccessRules uar on uar.idUser = u.id" +
                        "\r\nwhere uar.idAccessRule = " + gar.idAccessRule +
                        "\r\n) un; ";

                    cardlist = "select * from cards where idUser in (" +
                        "\r\nselect distinct un.id from (" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserGroups ug on ug.idUser = u.id" +
                        "\r\ninner join GroupAccessRules gar on gar.idGroup = ug.idGroup" +
                        "\r\nwhere gar.idAccessRule = " + gar.idAccessRule +
                        "\r\n" +
                        "\r\nunion all" +
                        "\r\n" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserAccessRules uar on uar.idUser = u.id" +
                        "\r\nwhere uar.idAccessRule = " + gar.idAccessRule +
                        "\r\n) un);";

                    tmplatelist = "select * from templates where idUser in (" +
                        "\r\nselect distinct un.id from (" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserGroups ug on ug.idUser = u.id" +
                        "\r\ninner join GroupAccessRules gar on gar.idGroup = ug.idGroup" +
                        "\r\nwhere gar.idAccessRule = " + gar.idAccessRule +
                        "\r\n" +
                        "\r\nunion all" +
                        "\r\n" +
                        "\r\nselect u.* from Users u" +
                        "\r\ninner join UserAccessRules uar on uar.idUser = u.id" +
                        "\r\nwhere uar.idAccessRule = " + gar.idAccessRule +
                        "\r\n) un);";
                }

                // This branch yields three result sets instead of five, but table 0 is Users in
                // both.
                ds = DAL.Fill(userlist + cardlist + tmplatelist);
            }

            // With no users, the device configuration stays in place and the method reports
            // success without touching Syncs.
            if (ds.Tables[0].Rows.Count == 0)
            {
                AddLog("FULL " + name + ": Não há usuários que atendam as regras de áreas para o terminal");

                return true;
            }
            AddLog("FULL " + name + ": analisando " + ds.Tables[0].Rows.Count + " usuários");

            // This device's user sync rows are deleted before the full user send.
            Syncs.ExecuteNonQuery("DELETE FROM Syncs WHERE objTable='Users' AND idDevice=" + id);

            // The user send gets the datasets with the rule and group ids; in the non-iDAccess
            // branch both lists are empty.
            base.Hardware.SendAllUser(ds, permuser, permgroup);

            return true;
        }
    }
}
