/*
 * Reconciles one access-control device with the iDSecure database: areas, groups, rules,
 * schedules, portals, users, cards, templates, admin roles and face photos are compared with what
 * the device lists and split into insert, update and delete lists. FullSync runs two stages,
 * access structures and their N:N links first, users and credentials second, and folds each step's
 * boolean into one DeviceMessageResult. Instance fields carry state between steps: LoadDBData
 * fills the converted lists, dev is set before CalculatePortals reads it, and
 * convertIds/convertIdDevices map database user ids to device ids and back. The static Insert,
 * Update and Delete helpers turn device-call failures into false.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Security.AccessControl;
using static BrileDex.iDAccess.Device;
using System.Diagnostics;
using System.Collections;
using System.Collections.Concurrent;

namespace BrileDex.iDSecure.Access.NewSync
{
    /// <summary>
    /// Built around a Devices record that the base class exposes as DeviceDB; Run is the entry
    /// point and calls FullSync only when that record is not already marked synchronized.
    /// </summary>
    public class DeviceMessageFullSync : DeviceMessage
    {
        /// <summary>
        /// Filled by LoadDBData at the start of each FullSync; listAreasDB also supplies area names
        /// to CalculatePortals, and listAccessRulesDB supplies the rule ids that filter the link
        /// lists and build idAccessRuleString.
        /// </summary>
        List<Access.Areas> listAreasDB;
        List<iDAccess.Areas> listAreasDBConvertedToDevice;
        /// <summary>
        /// Device client taken from DeviceDB.Hardware.Instance inside FullSync; CalculatePortals
        /// reads this field, so it must be assigned before that call.
        /// </summary>
        iDAccess.Device dev;
        List<iDAccess.Groups> listGroupsDBConvertedToDevice;
        List<iDAccess.Group_Access_Rules> listGroupAccessRuleDBConvertedToDevice;
        List<iDAccess.Access_Rules> listAccessRulesDBConvertedToDevice;
        List<AccessRules> listAccessRulesDB;
        List<iDAccess.Area_Access_Rules> listAreaAccessRuleDBConvertedToDevice;

        /// <summary>
        /// Database user id to device user id, one entry per selected user, added in FullSync;
        /// groups, access rules, cards, templates and photos use it to convert user ids.
        /// </summary>
        Dictionary<long, long> convertIds = new Dictionary<long, long>();

        /// <summary>
        /// Reverse of convertIds, device user id to database user id; TryResolveIdUser and the
        /// removed-card filter in CalculateCards read it.
        /// </summary>
        Dictionary<long, long> convertIdDevices = new Dictionary<long, long>();

        public DeviceMessageFullSync(Devices deviceDB) : base(deviceDB)
        {
        }

        public override DeviceMessageResult Run()
        {
            // When the record is already marked synchronized the device is not contacted at all,
            // and the caller gets OK with a message saying sync was already done, not an error.
            if (DeviceDB.IsSynchronized)
            {
                var err = string.Format("Sincronização já foi realizada no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port);
                Core.Tools.LogFile.Info(err);
                return new DeviceMessageResult(DeviceMessageStatus.OK, err);
            }
            else
            {
                return FullSync();
            }
        }

        public static void SetFullSyncAllDevices()
        {
            // Calls SetFullSync on every device record registered in Devices.listDeviceSync.
            foreach (var device in Devices.listDeviceSync.Values)
            {
                device.SetFullSync();
            }
        }

        public static void SetFullSyncDevices(long idDevice)
        {
            // Single-device form of SetFullSyncAllDevices; an id absent from listDeviceSync is
            // ignored without error.
            if (Devices.listDeviceSync.TryGetValue(idDevice, out Devices device))
            {
                device.SetFullSync();
            }
        }

        private bool checkAndLog(bool ret, string err)
        {
            // Logs err to both logs only when ret is false and returns ret unchanged; FullSync
            // discards this return, so the stage flags, not this call, decide the result.
            if (!ret)
            {
                Tools.Logger.AddLog(err);
                Core.Tools.LogFile.Info(err);
            }
            
            return ret;
        }

        private void LoadDBData()
        {
            // Areas and groups are converted to device objects one for one, keeping their database
            // ids.
            listAreasDB = db.DAL.List<Access.Areas>();
            listAreasDBConvertedToDevice = listAreasDB.Select(x => x.ConvertDevice()).ToList();

            var listGroupsDB = db.DAL.List<db.Groups>();
            listGroupsDBConvertedToDevice = listGroupsDB.Select(x => x.ConvertDevice()).ToList();
            // Group 1000 does not come from the database; the user-group step in FullSync links
            // every user with idType 1 to it.
            var groupVisitanets = new iDAccess.Groups() { id = 1000, name = "Visitantes" };
            listGroupsDBConvertedToDevice.Add(groupVisitanets);

            var listGroupAccessRuleDB = db.DAL.List<GroupAccessRules>();

            var listTypeAccessRulesDB = db.DAL.List<TypeAccessRules>();
            // Each type-bound rule also gets a link to group 1000, added next to the database
            // links; e.g. TypeAccessRules rows for rules 4 and 9 add the pairs (4, 1000) and (9,
            // 1000).
            foreach (var typeAccessRules in listTypeAccessRulesDB)
            {
                listGroupAccessRuleDB.Add(new GroupAccessRules() { idAccessRule = typeAccessRules.idAccessRule, idGroup = 1000 });
            }

            // Only rules with no deviceaccessrules row or one for this device; the unconverted
            // list is kept because its ids filter the link lists below and build
            // idAccessRuleString in FullSync.
            listAccessRulesDB = db.DAL.List<AccessRules>(GetsAccessRuleQuery((long)DeviceDB.id));
            listAccessRulesDBConvertedToDevice = listAccessRulesDB.Select(x => x.ConvertDevice()).ToList();

            // Group links whose rule was excluded above are dropped, e.g. the links of a rule
            // bound only to another device never reach this one.
            listGroupAccessRuleDBConvertedToDevice = listGroupAccessRuleDB.Where(x => listAccessRulesDB.Select(o => o.id).Contains(x.idAccessRule)).Select(x => x.ConvertDevice()).ToList();

            var listAreaAccessRulesDB = db.DAL.List<AreaAccessRules>();
            // Remover associações de regras que não estão na listAccessRulesDBConvertedToDevice
            // Isso ocorre porque a regra de acesso foi associada à outra catraca
            listAreaAccessRuleDBConvertedToDevice = listAreaAccessRulesDB.Where(x => listAccessRulesDB.Select(o => o.id).Contains(x.idAccessRule)).Select(x => x.ConvertDevice()).ToList();
        }

        public DeviceMessageResult FullSync()
        {
            // Sets IsSynchronized before touching the device; the failing result branches at the
            // end and both catch blocks set it back to false. A cidException also logs the JSON
            // request and reply of the failed call, and any exception ends the run with ERROR and
            // the exception message.
            try
            {
                Core.Tools.LogFile.Info(string.Format("Preparando sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                Logger.AddLog(string.Format("Preparando sincronismo do dispositivo \"{0}\": idDevice = {1}, IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                LoadDBData();

                // AlreadySet is raised before the device is contacted and stays set even when the
                // run fails afterwards.
                DeviceDB.AlreadySet = true;

                //StopWatch for full sync
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                // First, set IsSynchronized for true, because device exists and can be the delay for sync in another opened windows.
                DeviceDB.IsSynchronized = true;

                Core.Tools.LogFile.Info(string.Format("Início do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                Logger.AddLog(string.Format("Início do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                // Configure must succeed before anything is listed or written; a false result ends
                // the run with ERROR before stage 1 begins.
                if (!DeviceDB.Hardware.Configure())
                {
                    Core.Tools.LogFile.Info(string.Format("Sincronização cancelada. Erro ao configurar o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                    Logger.AddLog(string.Format("Sincronização cancelada. Erro ao configurar o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, string.Format("Erro na configuração do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }

                Core.Tools.LogFile.Info(string.Format("Etapa 1 - Calculando relações N:N e informações de acesso para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                Logger.AddLog(string.Format("Etapa 1 - Calculando relações N:N e informações de acesso para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                dev = DeviceDB.Hardware.Instance as iDAccess.Device;
                // All later calls of this run, including full-table listings and batch writes, use
                // eight times the base WebJson timeout.
                dev.TimeOut = WebJson.TimeOut * 8;

                // device3K is true for models IsiDFace accepts, or for the iDFace model with a
                // positive idfaceCount; it selects face-image sync, the image_timestamp handling
                // in CalculateUsers and the users query. hasTemplate excludes UHF and IsiDFace
                // models and, for the iDFace model, requires hasBio, which the short-circuit reads
                // only for that model.
                var device3K = iDAccess.Device.IsiDFace(DeviceDB.Modelo) || (DeviceDB.Modelo == DeviceModels.iDFace && (DeviceDB.idfaceCount != null && DeviceDB.idfaceCount > 0));
                var hasTemplate = !iDAccess.Device.IsiDUHF(DeviceDB.Modelo) && !iDAccess.Device.IsiDFace(DeviceDB.Modelo) && (DeviceDB.Modelo != DeviceModels.iDFace || (bool)DeviceDB.hasBio);

                // The operating mode is pushed to the device before any table is compared.
                DeviceMessageOperatingMode.SetOperatingModeForDevice(dev, DeviceDB.operatingMode);

                List<iDAccess.Time_Spans> listTimeSpans = new List<iDAccess.Time_Spans>();
                List<iDAccess.Time_Zones> listTimeZones = new List<iDAccess.Time_Zones>();
                List<iDAccess.Access_Rule_Time_Zones> listAccessRuleTimeZone = new();
                // Time zones, time spans and rule/time-zone links are only computed here from
                // schedules; the SyncSend calls below compare them with the device.
                CalculateAccessRules(DeviceDB, ref listTimeSpans, ref listTimeZones, ref listAccessRuleTimeZone);

                List<iDAccess.Portals> listPortalsInsert = new List<iDAccess.Portals>();
                List<iDAccess.Portals> listPortalsUpdate = new List<iDAccess.Portals>();
                List<iDAccess.Portals> listPortalsDelete = new List<iDAccess.Portals>();

                List<iDAccess.Portal_Actions> listPortalActionsInsert = new List<iDAccess.Portal_Actions>();
                List<iDAccess.Portal_Actions> listPortalActionsDelete = new List<iDAccess.Portal_Actions>();

                List<iDAccess.Access_Rule_Validations> listAccessRuleValidatios = new List<iDAccess.Access_Rule_Validations>();
                // CalculatePortals already runs SyncSend on portals, so syncCalcSuccess starts
                // from that result, and each &= below keeps it false once any table could not be
                // compared.
                var syncCalcSuccess = CalculatePortals(DeviceDB, ref listPortalsInsert, ref listPortalsUpdate, ref listPortalsDelete,
                    ref listPortalActionsInsert, ref listPortalActionsDelete, ref listAccessRuleValidatios);

                List<iDAccess.Areas> listAreasInsert = new List<iDAccess.Areas>();
                List<iDAccess.Areas> listAreasUpdate = new List<iDAccess.Areas>();
                List<iDAccess.Areas> listAreasDelete = new List<iDAccess.Areas>();
                // Each SyncSend or SyncSendNtoN call only lists a device table and fills its
                // lists; nothing is written until blocks 1A to 1E, and a failed listing returns
                // false with the lists left empty.
                syncCalcSuccess &= SyncSend(dev, DeviceDB, listAreasDBConvertedToDevice, listAreasInsert, listAreasUpdate, listAreasDelete);

                List<iDAccess.Groups> listGroupsInsert = new List<iDAccess.Groups>();
                List<iDAccess.Groups> listGroupsUpdate = new List<iDAccess.Groups>();
                List<iDAccess.Groups> listGroupsDelete = new List<iDAccess.Groups>();
                syncCalcSuccess &= SyncSend(dev, DeviceDB, listGroupsDBConvertedToDevice, listGroupsInsert, listGroupsUpdate, listGroupsDelete);

                List<iDAccess.Time_Zones> listTimeZonesInsert = new List<iDAccess.Time_Zones>();
                List<iDAccess.Time_Zones> listTimeZonesUpdate = new List<iDAccess.Time_Zones>();
                List<iDAccess.Time_Zones> listTimeZonesDelete = new List<iDAccess.Time_Zones>();
                syncCalcSuccess &= SyncSend(dev, DeviceDB, listTimeZones, listTimeZonesInsert, listTimeZonesUpdate, listTimeZonesDelete);

                List<iDAccess.Access_Rules> listAccessRulesInsert = new List<iDAccess.Access_Rules>();
                List<iDAccess.Access_Rules> listAccessRulesUpdate = new List<iDAccess.Access_Rules>();
                List<iDAccess.Access_Rules> listAccessRulesDelete = new List<iDAccess.Access_Rules>();
                syncCalcSuccess &= SyncSend(dev, DeviceDB, listAccessRulesDBConvertedToDevice, listAccessRulesInsert, listAccessRulesUpdate, listAccessRulesDelete);

                List<iDAccess.Access_Rule_Time_Zones> listAccessRuleTimeZoneInsert = new List<iDAccess.Access_Rule_Time_Zones>();
                List<iDAccess.Access_Rule_Time_Zones> listAccessRuleTimeZonesDelete = new List<iDAccess.Access_Rule_Time_Zones>();
                syncCalcSuccess &= SyncSendNtoN(dev, DeviceDB, listAccessRuleTimeZone, listAccessRuleTimeZoneInsert, listAccessRuleTimeZonesDelete);

                List<iDAccess.Access_Rule_Validations> listAccessRuleValidatiosInsert = new List<iDAccess.Access_Rule_Validations>();
                List<iDAccess.Access_Rule_Validations> listAccessRuleValidatiosDelete = new List<iDAccess.Access_Rule_Validations>();
                syncCalcSuccess &= SyncSendNtoN(dev, DeviceDB, listAccessRuleValidatios, listAccessRuleValidatiosInsert, listAccessRuleValidatiosDelete);

                List<iDAccess.Time_Spans> listTimeSpansInsert = new List<iDAccess.Time_Spans>();
                List<iDAccess.Time_Spans> listTimeSpansUpdate = new List<iDAccess.Time_Spans>();
                List<iDAccess.Time_Spans> listTimeSpansDelete = new List<iDAccess.Time_Spans>();
                syncCalcSuccess &= SyncSend(dev, DeviceDB, listTimeSpans, listTimeSpansInsert, listTimeSpansUpdate, listTimeSpansDelete);

                List<iDAccess.Area_Access_Rules> listAreaAccessRuleInsert = new List<iDAccess.Area_Access_Rules>();
                List<iDAccess.Area_Access_Rules> listAreaAccessRuleDelete = new List<iDAccess.Area_Access_Rules>();
                syncCalcSuccess &= SyncSendNtoN(dev, DeviceDB, listAreaAccessRuleDBConvertedToDevice, listAreaAccessRuleInsert, listAreaAccessRuleDelete);

                List<iDAccess.Group_Access_Rules> listGroupAccessRuleInsert = new List<iDAccess.Group_Access_Rules>();
                List<iDAccess.Group_Access_Rules> listGroupAccessRuleDelete = new List<iDAccess.Group_Access_Rules>();
                syncCalcSuccess &= SyncSendNtoN(dev, DeviceDB, listGroupAccessRuleDBConvertedToDevice, listGroupAccessRuleInsert, listGroupAccessRuleDelete);

                // Comma list of the allowed rule ids, empty when no rule applies; the
                // user-access-rule query below is skipped in that case.
                string idAccessRuleString = String.Join(",", listAccessRulesDB.Select(x => x.id));

                List<db.Users> listUsersDBConvertedToDevice;

                // In iDSecureFacial mode on a device that is not device3K, ListUsersDevice returns
                // contingency users only; every other case takes all eligible users.
                if (iDSecure.Tools.Config.Mode == BrileDex.iDAccess.Device.OnlineMode.iDSecureFacial && !device3K)
                {
                    listUsersDBConvertedToDevice = ListUsersDevice((long)DeviceDB.id, true);
                }
                else
                {
                    listUsersDBConvertedToDevice = ListUsersDevice((long)DeviceDB.id, false);
                }
                // listUsers, listUsersDBConvertedToDevice and listUsersDBIDConvertedToDevice share
                // the same index order, which the loop below relies on to pair each database id
                // with its device id.
                var listUsers = listUsersDBConvertedToDevice.Select(x => x.ConvertDevice()).ToList();
                var listUsersDBIDConvertedToDevice = listUsersDBConvertedToDevice.Select(x => x.id).ToList();

                for (int i = 0; i < listUsers.Count; i++)
                {
                    // Dictionary.Add throws on a repeated key, so two selected users that convert
                    // to the same device id end the run through the outer catch with ERROR.
                    convertIds.Add((long)listUsersDBIDConvertedToDevice[i], listUsers[i].id);
                    convertIdDevices.Add(listUsers[i].id, (long)listUsersDBIDConvertedToDevice[i]);
                    if (device3K)
                    {
                        listUsers[i].image_timestamp = listUsersDBConvertedToDevice[i].photoTimestamp ?? 0;
                    }
                }

                // Empty when no user qualifies; each query below that places this list inside IN
                // (...) is guarded by that check.
                string idUsersString = String.Join(",", listUsersDBConvertedToDevice.Select(x => x.id));


                // Usuários de grupos no iDFlex causam problemas no reconhecimento. Na catraca iDBlock, eles não funcionam - Testado em 17/05/2021
                var userGroupFirst = new List<iDAccess.User_Groups>();
                var userGroupSecond = new List<iDAccess.User_Groups>();
                if (!string.IsNullOrEmpty(idUsersString))
                {
                    // Group links of the selected users come from the database and are mapped to
                    // device user ids through convertIds.
                    var userGroupsDB = db.DAL.List<iDSecure.db.UserGroups>("idUser in (" + idUsersString + ")").Select(x => x.ConvertDevice(convertIds)).ToList();
                    foreach (var userDevice in listUsersDBConvertedToDevice)
                    {
                        // Users with idType 1 are linked to group 1000 by their stored idDevice
                        // rather than through convertIds.
                        if (userDevice.idType == 1)
                        {
                            userGroupsDB.Add(new iDAccess.User_Groups() { group_id = 1000, user_id = userDevice.idDevice.Value });
                        }
                    }
                    // Returns the add list in userGroupFirst and the delete list in
                    // userGroupSecond through ref; it rethrows on failure, so a listing error here
                    // ends the run in the outer catch instead of clearing syncCalcSuccess.
                    SyncSendNtoNUserGroups(dev, DeviceDB, userGroupsDB, ref userGroupFirst, ref userGroupSecond);
                }

                var userAccessRuleFirst = new List<iDAccess.User_Access_Rules>();
                var userAccessRuleSecond = new List<iDAccess.User_Access_Rules>();
                if (!string.IsNullOrEmpty(idUsersString) && !string.IsNullOrEmpty(idAccessRuleString))
                {
                    // Links are limited to both the selected users and the allowed rules, then
                    // mapped to device user ids.
                    var userAccessRulesDB = db.DAL.List<UserAccessRules>("idUser in (" + idUsersString + ") and idAccessRule in (" + idAccessRuleString + ")").Select(x => x.ConvertDevice(convertIds)).ToList();
                    syncCalcSuccess &= SyncSendNtoN(dev, DeviceDB, userAccessRulesDB, userAccessRuleFirst, userAccessRuleSecond);
                }

                // Stage 1 writes in a fixed order: 1A removes N:N links, 1B, 1C and 1D insert,
                // update and delete the base objects, and 1E adds new links, so a link is removed
                // before the object it names is deleted and added only after 1B has created that
                // object.
                bool syncRulesSuccess = true;
                syncRulesSuccess &= DeleteNtoN(dev, listAreaAccessRuleDelete);
                syncRulesSuccess &= DeleteNtoN(dev, listGroupAccessRuleDelete);
                syncRulesSuccess &= DeleteNtoN(dev, listPortalActionsDelete);
                // User-group and user-rule links are removed here with the other links, but their
                // inserts wait until 2E, after users are created in 2A.
                syncRulesSuccess &= DeleteNtoN(dev, userGroupSecond);
                syncRulesSuccess &= DeleteNtoN(dev, userAccessRuleSecond);
                syncRulesSuccess &= DeleteNtoN(dev, listAccessRuleTimeZonesDelete);
                // Each block only logs on failure and the run goes on; the flags are combined at
                // the end to choose the result.
                checkAndLog(syncRulesSuccess, String.Format("1A | Erro ao remover relações N:N no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                bool syncData1Success = true;
                syncData1Success &= Insert(dev, listAreasInsert);
                syncData1Success &= Insert(dev, listGroupsInsert);
                syncData1Success &= Insert(dev, listTimeZonesInsert);
                syncData1Success &= Insert(dev, listAccessRulesInsert);
                syncData1Success &= Insert(dev, listPortalsInsert);
                syncData1Success &= Insert(dev, listTimeSpansInsert);
                checkAndLog(syncData1Success, String.Format("1B | Erro ao inserir informações de acesso no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                bool syncData2Success = true;
                syncData2Success &= Update(dev, listAreasUpdate);
                syncData2Success &= Update(dev, listGroupsUpdate);
                syncData2Success &= Update(dev, listTimeZonesUpdate);
                syncData2Success &= Update(dev, listAccessRulesUpdate);
                syncData2Success &= Update(dev, listPortalsUpdate);
                syncData2Success &= Update(dev, listTimeSpansUpdate);
                checkAndLog(syncData2Success, String.Format("1C | Erro ao atualizar informações de acesso no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                bool syncData3Success = true;
                syncData3Success &= Delete(dev, listAreasDelete);
                syncData3Success &= Delete(dev, listGroupsDelete);
                syncData3Success &= Delete(dev, listTimeZonesDelete);
                syncData3Success &= Delete(dev, listAccessRulesDelete);
                syncData3Success &= Delete(dev, listPortalsDelete);
                syncData3Success &= Delete(dev, listTimeSpansDelete);
                checkAndLog(syncData3Success, String.Format("1D | Erro ao remover informações de acesso no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                bool syncRules2Success = true;
                syncRules2Success &= InsertNtoN(dev, listAreaAccessRuleInsert);
                syncRules2Success &= InsertNtoN(dev, listPortalActionsInsert);
                syncRules2Success &= InsertNtoN(dev, listGroupAccessRuleInsert);
                syncRules2Success &= InsertNtoN(dev, listAccessRuleTimeZoneInsert);
                checkAndLog(syncRules2Success, String.Format("1E | Erro ao inserir relações N:N no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                Core.Tools.LogFile.Info(string.Format("Etapa 2 - Calculando dados de usuários para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                Logger.AddLog(string.Format("Etapa 2 - Calculando dados de usuários para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                List<iDAccess.Users> listUsersInsert = new List<iDAccess.Users>();
                List<iDAccess.Users> listUsersUpdate = new List<iDAccess.Users>();
                List<iDAccess.Users> listUsersDelete = new List<iDAccess.Users>();
                // Fills the user add, update and delete lists; it rethrows on failure, so the run
                // ends in the outer catch.
                CalculateUsers(dev, DeviceDB, listUsers, device3K, ref listUsersInsert, ref listUsersUpdate, ref listUsersDelete);

                // Templates and cards of users about to be deleted are destroyed first, by user_id
                // IN batches of 300. With 650 users: 0–299, then cursor 300 gives 300–599, then
                // 600–649, and cursor 900 ends the loop; 300 or fewer go in one request with the
                // whole array.
                var usersToClean = listUsersDelete.Select(x => x.id).ToArray();
                var chunkSizeAux = 300;
                if (usersToClean.Length > 0)
                {
                    int cursor = 0;
                    do
                    {
                        var listUsersCleanCurrent = usersToClean.Length <= chunkSizeAux ? usersToClean : usersToClean.Skip(cursor).Take(chunkSizeAux).ToArray();
                        dev.DestroyWhere<iDAccess.Templates, WhereCondicionalTemplate>(new WhereCondicionalTemplate() { templates = new WhereTemplate() { user_id = new WhereFields() { In = listUsersCleanCurrent } } });
                        dev.DestroyWhere<iDAccess.Cards, WhereCondicionalCard>(new WhereCondicionalCard() { cards = new WhereCard() { user_id = new WhereFields() { In = listUsersCleanCurrent } } });

                        if (usersToClean.Length <= chunkSizeAux)
                        {
                            break; // Sai do loop se o array original tiver um tamanho menor ou igual a chunkSize
                        }
                        else
                        {
                            cursor += chunkSizeAux; // Avança para o próximo lote
                            if (cursor >= usersToClean.Length) // Verifica se o cursor ultrapassou o limite
                            {
                                break;
                            }
                        }
                    } while (cursor < usersToClean.Length);
                }

                var listCardsInsert = new List<iDAccess.Cards>();
                var listCardsUpdate = new List<iDAccess.Cards>();
                var listCardsDestroy = new List<iDAccess.Cards>();
                // With no users, all three card lists stay empty and block 2B sends nothing.
                if (!string.IsNullOrEmpty(idUsersString))
                {
                    CalculateCards(dev, DeviceDB, idUsersString, ref listCardsInsert, ref listCardsUpdate, ref listCardsDestroy);
                }

                // Before inserting, any device card holding one of the new values is destroyed,
                // 200 values per request. With 450 cards: values 0–199, 200–399, 400–449, and
                // cursor 600 ends the loop; 200 or fewer need one pass.
                if (listCardsInsert.Count > 0)
                {
                    int chunkSize = 200;
                    int cursor = 0;
                    while (cursor < listCardsInsert.Count)
                    {
                        dev.DestroyWhere<iDAccess.Cards, WhereCondicionalCard>(new WhereCondicionalCard() { cards = new WhereCard() { value = new WhereFields() { In = (listCardsInsert.Select(x => x.value).Skip(cursor).Take(chunkSize).ToArray()) } } });
                        cursor += chunkSize;
                        if (chunkSize > listCardsInsert.Count)
                        {
                            break;
                        }
                    }
                }

                var listTemplatesInsert = new List<iDAccess.Templates>();
                var listTemplatesDestroy = new List<iDAccess.Templates>();
                // Templates are only computed for models that keep them and when users exist;
                // otherwise both template lists stay empty.
                if (!string.IsNullOrEmpty(idUsersString) && hasTemplate)
                {
                    CalculateTemplates(dev, DeviceDB, idUsersString, ref listTemplatesInsert, ref listTemplatesDestroy);
                }
                
                /// Agora é atualizar os usuários, e logo depois inserir os templates, e então inserir e remover as imagens.
                /// Essa ordem é importante.
                bool syncData6Success = true;
                // Users are written before the cards, templates and links that carry their
                // user_id; updates go before inserts.
                syncData6Success &= Update(dev, listUsersUpdate);
                syncData6Success &= Insert(dev, listUsersInsert);
                checkAndLog(syncData6Success, String.Format("2A | Erro ao inserir/atualizar usuários no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                bool syncData7Success = true;
                // Cards go destroy, update, insert, and the three results fold into the single 2B
                // flag.
                syncData7Success &= Delete(dev, listCardsDestroy);
                syncData7Success &= Update(dev, listCardsUpdate);
                syncData7Success &= Insert(dev, listCardsInsert);
                checkAndLog(syncData7Success, String.Format("2B | Erro ao remover/inserir/atualizar cartões no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                var syncData4Success = true;
                if (hasTemplate)
                {
                    // Template writes sit between SyncInit and SyncEnd, both called through
                    // dev.Try. FindAll copies the non-face templates and RemoveAll leaves only
                    // FingerType.Face in listTemplatesInsert, so with 5 finger and 2 face
                    // templates the 5 are sent first and the 2 after. When hasTemplate is false,
                    // syncData4Success stays true.
                    dev.Try(() => dev.SyncInit());
                    syncData4Success &= Delete(dev, listTemplatesDestroy);
                    var listTemplatesToInsertFinger = listTemplatesInsert.FindAll(template => template.finger_type != FingerType.Face);
                    listTemplatesInsert.RemoveAll(template => template.finger_type != FingerType.Face);
                    syncData4Success &= Insert(dev, listTemplatesToInsertFinger);
                    syncData4Success &= Insert(dev, listTemplatesInsert);
                    dev.Try(() => dev.SyncEnd());
                    checkAndLog(syncData4Success, String.Format("2C | Erro ao remover/inserir templates no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }

                // Users cleaning
                var syncData13Success = Delete(dev, listUsersDelete);
                // Users are deleted only after their templates and cards were destroyed by the
                // batched loop above.
                checkAndLog(syncData13Success, String.Format("2D | Erro ao excluir usuários no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

                var syncUserRel = true;
                // Relations that name users are added only now, once 2A has inserted those users.
                syncUserRel &= InsertNtoN(dev, userGroupFirst);
                syncUserRel &= InsertNtoN(dev, userAccessRuleFirst);
                checkAndLog(syncUserRel, String.Format("2E | Erro ao inserir relações N:N de grupos de usuários e regras de acesso para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));

    
                // Replaces every admin role on the device with the admin users selected in this
                // run.
                var syncData15Success = CalculateAndSendAdmin(dev, listUsersDBConvertedToDevice);
                checkAndLog(syncData15Success, String.Format("2F | Erro ao enviar usuários admin para o dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));


                var syncData16Success = true;
 
                // device3K devices get timestamp-driven face image sync; other models except UHF
                // get a plain photo upload only when PhotoSyncFullSync is on, and that upload's
                // failures are logged without changing any flag.
                if (device3K)
                {
                    List<iDAccess.FaceImages> listImagesInsert = new List<iDAccess.FaceImages>();
                    List<long> listImagesUpdateFacialProfile = new List<long>();
                    // Starts with every user queued for deletion; CalculateImages appends the
                    // device ids whose photo should go. Image deletes run before profile fetches
                    // and sends.
                    List<long> listUsersImageDelete = listUsersDelete.Select(x => x.id).ToList();
                    CalculateImages(dev, DeviceDB, listUsersDBIDConvertedToDevice, ref listImagesInsert, ref listImagesUpdateFacialProfile, ref listUsersImageDelete);
                    syncData16Success &= DeleteUserImages(dev, DeviceDB, listUsersImageDelete);
                    syncData16Success &= UpdateUserImages(dev, DeviceDB, listImagesUpdateFacialProfile);
                    syncData16Success &= SendUserImages(dev, DeviceDB, listImagesInsert);
                    checkAndLog(syncData16Success, String.Format("2G | Erro ao remover/atualizar/inserir imagens de usuários no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }
                else if (db.ConfigNamesValues.Get<bool>(db.NameValues.PhotoSyncFullSync) && !Device.IsiDUHF(DeviceDB.Modelo))
                {
                    SendAllPhotos(dev, DeviceDB, listUsers);
                }

                // Elapsed time is formatted as hours, minutes, seconds and hundredths; e.g. 83.456
                // s becomes 00:01:23.45.
                stopWatch.Stop();
                // Get the elapsed time as a TimeSpan value.
                TimeSpan ts = stopWatch.Elapsed;

                // Format and display the TimeSpan value.
                string timeSpent = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                    ts.Hours, ts.Minutes, ts.Seconds,
                    ts.Milliseconds / 10);

                // Device logs are fetched after the writes, whatever the stage flags say.
                DeviceMessageGetLogs.Receive(dev);

                // syncRulesSuccess2 joins stage 1 with the comparison results and syncUsersSuccess
                // joins stage 2. Both true returns OK; otherwise IsSynchronized returns to false
                // and the log names the failing stage, checking stage 1 first.
                var syncRulesSuccess2 = syncRulesSuccess && syncData1Success && syncData2Success && syncData3Success && syncRules2Success && syncCalcSuccess;
                var syncUsersSuccess = syncData6Success && syncData7Success && syncData4Success && syncData13Success && syncUserRel && syncData15Success && syncData16Success;

                if (syncRulesSuccess2 & syncUsersSuccess)
                {
                    Core.Tools.LogFile.Info(string.Format("Fim do sincronismo com sucesso do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    Logger.AddLog(string.Format("Fim do sincronismo com sucesso do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    return new DeviceMessageResult(DeviceMessageStatus.OK, string.Format("Sincronismo realizado com sucesso no dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                }
                else if (!syncRulesSuccess2)
                {
                    DeviceDB.IsSynchronized = false;
                    Core.Tools.LogFile.Info(string.Format("Erro na primeira etapa do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    Logger.AddLog(string.Format("Erro na primeira etapa do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, string.Format("Erro no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }
                else if (!syncUsersSuccess)
                {
                    DeviceDB.IsSynchronized = false;
                    Core.Tools.LogFile.Info(string.Format("Erro na segunda etapa do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    Logger.AddLog(string.Format("Erro na segunda etapa do sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, string.Format("Erro no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }
                else
                {
                    DeviceDB.IsSynchronized = false;
                    Core.Tools.LogFile.Info(string.Format("Erro no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    Logger.AddLog(string.Format("Erro no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Tempo total: {4}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, timeSpent));
                    return new DeviceMessageResult(DeviceMessageStatus.ERROR, string.Format("Erro no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port));
                }
            }
            catch (cidException ex)
            {
                DeviceDB.IsSynchronized = false;
                Core.Tools.LogFile.Info(string.Format("Erro grave no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Exception: {4}. Request: {5}. Result: {6} | StackTrace: {7}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, ex.Message, ex.jsonRequest, ex.jsonResult, ex.StackTrace));
                Logger.AddLog(string.Format("Erro grave no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Exception: {4}. Request: {5}. Result: {6} | StackTrace: {7}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, ex.Message, ex.jsonRequest, ex.jsonResult, ex.StackTrace));
                return new DeviceMessageResult(DeviceMessageStatus.ERROR, ex.Message);
            }
            catch (Exception ex)
            {
                DeviceDB.IsSynchronized = false;
                Core.Tools.LogFile.Info(string.Format("Erro grave no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Exception: {4} | StackTrace: {5}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, ex.Message, ex.StackTrace));
                Logger.AddLog(string.Format("Erro grave no sincronismo do dispositivo \"{0}\": idDevice = {1} IP = {2}:{3} - Exception: {4} | StackTrace: {5}", DeviceDB.name, DeviceDB.id, DeviceDB.host, DeviceDB.port, ex.Message, ex.StackTrace));
                return new DeviceMessageResult(DeviceMessageStatus.ERROR, ex.Message);
            }
        }


        private void SendAllPhotos(Device dev, Devices deviceDB, List<iDAccess.Users> listUsers)
        {
            // Uploads every stored user photo in batches of 500 device ids, used for devices
            // without timestamp-driven face sync. Any exception ends the whole upload with one log
            // entry and no result value.
            try
            {
                List<long> listPhotoDev = dev.UserListImages().ToList();
                List<long> lstidUsersDevice = listUsers.Select(x => x.id).ToList();

                List<UserImage> listUserImage = new();
                while (lstidUsersDevice.Count > 0)
                {
                    var idUserFixed = lstidUsersDevice.Take(500);

                    try 
                    {
                        foreach (var id in idUserFixed)
                        {
                            // The device id is turned back into a database id by scanning
                            // convertIds for that value; a miss yields the default key 0 and is
                            // skipped, as is a user with no photo file.
                            var idUserDB = convertIds.Where(x => x.Value == id).FirstOrDefault().Key;
                            if (idUserDB > 0)
                            {
                                Bitmap unityPhoto = null;
                                unityPhoto = Fotos.Load(idUserDB, Fotos.FotoTipo.USUARIO);
                                if (unityPhoto != null)
                                {
                                    listUserImage.Add(new UserImage() { user_id = id, photo = unityPhoto });
                                }
                            }
                        }

                        // Bitmaps of the batch are disposed in the finally block even when
                        // SetUserImageList throws.
                        dev.SetUserImageList(listUserImage.ToArray(), false, false);
                    }
                    finally
                    {
                        foreach (UserImage images in listUserImage) {
                            images.photo.Dispose();
                        }
                    }
                   
                    // Except removes the sent batch, evaluating the deferred Take(500) before
                    // lstidUsersDevice is replaced; e.g. 1200 ids go as 500, 500 and 200.
                    lstidUsersDevice = lstidUsersDevice.Except(idUserFixed).ToList();
                    listUserImage.Clear();
                }

            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, $"Erro no sincronismo das fotos. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}. Exception: {ex.Message}| Stacktrace: {ex.StackTrace}");
            }
        }


        public bool SendUserImages(Device dev, Devices deviceDB, List<iDAccess.FaceImages> listPhotos)
        {
            // hasError holds true while every batch's face states were recorded; any exception
            // returns false.
            bool hasError = true;
            try
            {
                List<iDAccess.FaceImages> transferDataImages = new();
                int reqSize = 0;
                foreach (var img in listPhotos)
                {
                    //Request limit is 1 MB
                    if (transferDataImages.Count > 0 && reqSize + img.image.Length > 1000000)
                    {
                        var userSetFacialStates = dev.SendUserImageListFacial(transferDataImages);
                        reqSize = 0;
                        
                        hasError &= UpdatePhotoIdFaceState(deviceDB, transferDataImages, userSetFacialStates);
                        transferDataImages.Clear();
                    }

                    reqSize += img.image.Length;
                    transferDataImages.Add(img);
                }

                if (transferDataImages.Count > 0)
                {
                    var userSetFacialStates = dev.SendUserImageListFacial(transferDataImages);
                    hasError &= UpdatePhotoIdFaceState(deviceDB, transferDataImages, userSetFacialStates);
                }

                return hasError;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, $"Erro no sincronismo das fotos. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}. Exception: {ex.Message}| Stacktrace: {ex.StackTrace}");
                return false;
            }
        }

        private bool DeleteUserImages(Device dev, Devices deviceDB, List<long> listPhotos)
        {
            // Removes face images for all listed device user ids in one call; an exception is
            // logged and returns false.
            try
            {
                dev.DeleteUserImageListFacial(listPhotos.ToArray());
                return true;

            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, $"Erro na deleção das fotos. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}. Exception: {ex.Message}| Stacktrace: {ex.StackTrace}");
                return false;
            }
        }

        // Resolve o id do usuário no iDSecure a partir do id usado pelo dispositivo.
        private bool TryResolveIdUser(long deviceUserId, Devices deviceDB, out long idUser)
        {
            // convertIdDevices only holds users selected in this run; a miss is logged with the
            // device user id and returns false with idUser set to 0.
            if (convertIdDevices.TryGetValue(deviceUserId, out idUser))
            {
                return true;
            }

            Core.Tools.LogFile.Error(new Exception("Usuário não encontrado no mapeamento de conversão de ids"),
                $"idDevice={deviceDB.id}, nome={deviceDB.name}, user_id no device={deviceUserId}");
            return false;
        }

        /// <summary>
        /// Busca na catraca as fotos-perfil dos usuários informados e persiste-as no iDSecure
        /// (arquivo em disco + photoTimestamp/photoIdFaceState). Retorna true apenas se todas
        /// foram resolvidas e salvas.
        /// </summary>
        private bool UpdateUserImages(Device dev, Devices deviceDB, List<long> listUpdateUsers)
        {
            // hasError starts true and any failing batch or row clears it, but processing always
            // moves on to the next row or batch.
            bool hasError = true;
            try
            {
                if (listUpdateUsers.Count > 0)
                {
                    // Batches of 100 device ids; with 250 ids: 0–99, 100–199, 200–249, and cursor
                    // 300 ends the loop. A list of 100 or fewer is sent whole and the loop breaks
                    // after one pass.
                    int chunkSize = 100;
                    int cursor = 0;

                    do
                    {
                        var listIdUsers = listUpdateUsers.Count <= chunkSize
                            ? listUpdateUsers.ToArray()
                            : listUpdateUsers.Skip(cursor).Take(chunkSize).ToArray();

                        FaceImagesList listUserImages;
                        try
                        {
                            // If a batch cannot be fetched it is skipped: a single-batch list
                            // breaks out, otherwise the cursor advances and continue jumps to the
                            // while condition.
                            listUserImages = dev.GetUserImageFaceList(listIdUsers);
                        }
                        catch (Exception exList)
                        {
                            Core.Tools.LogFile.Error(exList, $"Erro ao obter lote de fotos do dispositivo. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}, offset={cursor}");
                            hasError = false;
                            if (listUpdateUsers.Count <= chunkSize)
                            {
                                break;
                            }
                            cursor += chunkSize;
                            continue;
                        }

                        string userUpdateQuery = "";
                        // A null reply or null user_images counts as an empty batch, which is
                        // logged and clears the result.
                        var rows = listUserImages?.user_images ?? Array.Empty<User_Images_For_List>();
                        if (rows.Length == 0)
                        {
                            Core.Tools.LogFile.Error(new Exception("Dispositivo não retornou fotos para os ids solicitados"), $"idDevice={deviceDB.id}, nome={deviceDB.name}, offset={cursor}, idsSolicitados={listIdUsers.Length}");
                            hasError = false;
                        }

                        for (int rowIndex = 0; rowIndex < rows.Length; rowIndex++)
                        {
                            var currentUserImage = rows[rowIndex];
                            try
                            {
                                if (!TryResolveIdUser(currentUserImage.id, deviceDB, out var idUser))
                                {
                                    hasError = false;
                                    continue;
                                }

                                // An empty image is logged with the device's error code and
                                // message when present, and that user keeps the old database
                                // values.
                                if (string.IsNullOrEmpty(currentUserImage.image))
                                {
                                    var motivo = currentUserImage.error != null
                                        ? $"{currentUserImage.error.code}: {currentUserImage.error.message}"
                                        : "sem detalhe do dispositivo";
                                    Core.Tools.LogFile.Error(new Exception("Foto vazia/nula retornada pelo dispositivo"), $"idDevice={deviceDB.id}, nome={deviceDB.name}, idUser={idUser}, motivo={motivo}");
                                    hasError = false;
                                    continue;
                                }

                                Bitmap bitImage;
                                // The decoded bitmap is copied into a new Bitmap so the
                                // MemoryStream and the stream-backed Bitmap can be disposed before
                                // saving; GDI+ needs the stream kept open for a bitmap built on
                                // it.
                                using (MemoryStream mss = new MemoryStream(Convert.FromBase64String(currentUserImage.image)))
                                using (Bitmap ima = new Bitmap(mss))
                                {
                                    bitImage = new Bitmap(ima);
                                }

                                bool loaded;
                                using (bitImage)
                                {
                                    loaded = Fotos.Save(idUser, bitImage, Fotos.FotoTipo.USUARIO);
                                }

                                if (!loaded)
                                {
                                    Core.Tools.LogFile.Error(new Exception("Falha ao salvar a foto em disco"), $"idDevice={deviceDB.id}, nome={deviceDB.name}, idUser={idUser}");
                                    hasError = false;
                                    continue;
                                }

                                // Statements of the batch are concatenated and sent in one
                                // ExecuteNonQuery2 call after the loop; only users whose file was
                                // saved get the device timestamp and photoIdFaceState 1.
                                userUpdateQuery += $"UPDATE Users SET photoTimestamp = {currentUserImage.timestamp}, photoIdFaceState = 1 WHERE id = {idUser}; ";
                            }
                            catch (Exception exRow)
                            {
                                Core.Tools.LogFile.Error(exRow, $"Erro em update de foto do usuário (id no device={currentUserImage.id}). idDevice={deviceDB.id}, nome={deviceDB.name}");
                                hasError = false;
                            }
                        }

                        if (userUpdateQuery != "")
                        {
                            try
                            {
                                // A failed batch update is logged and clears the result, while the
                                // files already saved stay on disk.
                                db.DAL.ExecuteNonQuery2(null, userUpdateQuery);
                            }
                            catch (Exception exUpdate)
                            {
                                Core.Tools.LogFile.Error(exUpdate, $"Erro ao persistir atualização de fotos em lote. idDevice={deviceDB.id}, nome={deviceDB.name}, offset={cursor}");
                                hasError = false;
                            }
                        }

                        if (listUpdateUsers.Count <= chunkSize)
                        {
                            break;
                        }
                        cursor += chunkSize;
                    } while (cursor < listUpdateUsers.Count);
                }

                return hasError;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, $"Erro no update das fotos. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}. Exception: {ex.Message}| Stacktrace: {ex.StackTrace}");
                return false;
            }
        }

        private bool UpdatePhotoIdFaceState(Devices deviceDB, List<iDAccess.FaceImages> listUsers, List<Tuple<long, int>> userFaceSyncResultList)
        {
            // Writes each sent image's timestamp and the face state the device returned, matched
            // by device user id and mapped back through TryResolveIdUser. If images were sent but
            // no states came back, it logs and returns false. Images with no returned state or an
            // unresolved id are skipped and still count as success. ToDictionary throws on a
            // repeated user id in the reply, which the catch turns into false.
            try
            {
                if (listUsers.Count > 0)
                {
                    if (userFaceSyncResultList == null || userFaceSyncResultList.Count == 0)
                    {
                        Core.Tools.LogFile.Error(new Exception("Dispositivo não confirmou o recebimento das fotos enviadas"), $"idDevice={deviceDB.id}, nome={deviceDB.name}, fotosEnviadas={listUsers.Count}");
                        return false;
                    }
                }

                var faceStateByUser = userFaceSyncResultList.ToDictionary(u => u.Item1, u => u.Item2);
                string userUpdateQuery = "";
                foreach (var image in listUsers)
                {
                    if (faceStateByUser.TryGetValue(image.user_id, out int faceState) && TryResolveIdUser(image.user_id, deviceDB, out long idUser))
                    {
                        userUpdateQuery += $"UPDATE Users SET photoTimestamp = {image.timestamp}, photoIdFaceState = {faceState} WHERE id = {idUser}; ";
                    }
                }

                if (userUpdateQuery != "")
                {
                    db.DAL.ExecuteNonQuery2(null, userUpdateQuery);
                }

                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, $"Erro no update do estados das fotos. idDevice={deviceDB.id}, nome={deviceDB.name}, IP={deviceDB.host}, port={deviceDB.port}. Exception: {ex.Message}| Stacktrace: {ex.StackTrace}");
                return false;
            }
        }

        // Estados de foto que permitem reenvio.
        private static readonly long[] PhotoStatesToRetry = { 0, 1, 8, 12, 13 };

        // Estados transitórios, com número limitado de tentativas de reenvio.
        private static readonly long[] PhotoStatesWithRetryBudget = { 0, 12 };

        /// <summary>
        /// Consecutive sends allowed, for a user whose photoIdFaceState is in
        /// PhotoStatesWithRetryBudget, before the cooldown applies; public and static, so it holds
        /// for every device and instance.
        /// </summary>
        public static int MaxTransientPhotoRetries = 3;

        /// <summary>
        /// After MaxTransientPhotoRetries sends, another send for the same device and user is
        /// allowed only once this much time has passed since the last one.
        /// </summary>
        public static TimeSpan TransientPhotoRetryCooldown = TimeSpan.FromHours(1);

        /// <summary>
        /// Per device and user tracker; Attempts only grows, and LastAttemptTimestamp holds a
        /// Stopwatch.GetTimestamp value, so intervals are measured with Stopwatch.Frequency rather
        /// than wall-clock time.
        /// </summary>
        private sealed class PhotoRetryInfo
        {
            public int Attempts;
            public long LastAttemptTimestamp;
        }

        /// <summary>
        /// Shared by all instances and held only in process memory, so attempt counts start over
        /// after a restart.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PhotoRetryInfo> transientPhotoRetries = new();

        /// <summary>
        /// e.g. device 3 and user 42 give the key "3:42".
        /// </summary>
        private static string PhotoRetryKey(long idDevice, long idUser) => idDevice + ":" + idUser;

        private static bool HasRetryBudget(long? photoIdFaceState)
        {
            // True only for a non-null state found in PhotoStatesWithRetryBudget; a null state has
            // no budget.
            return photoIdFaceState.HasValue && Array.IndexOf(PhotoStatesWithRetryBudget, photoIdFaceState.Value) >= 0;
        }

        private static bool CanRetryPhotoSend(long idDevice, long idUser, long? photoIdFaceState)
        {
            // States outside the budget list drop any tracker for the pair and allow a send when
            // the state is null or in PhotoStatesToRetry. Budgeted states allow a send with no
            // tracker or fewer than MaxTransientPhotoRetries attempts, and after that only once
            // the cooldown has passed: with 3 attempts and the last 30 minutes ago, 1800 s is
            // under 3600 s and it returns false.
            if (!HasRetryBudget(photoIdFaceState))
            {
                // IsEmpty skips building the key when nothing is tracked.
                if (!transientPhotoRetries.IsEmpty)
                    transientPhotoRetries.TryRemove(PhotoRetryKey(idDevice, idUser), out _);
                return !photoIdFaceState.HasValue || Array.IndexOf(PhotoStatesToRetry, photoIdFaceState.Value) >= 0;
            }

            if (!transientPhotoRetries.TryGetValue(PhotoRetryKey(idDevice, idUser), out PhotoRetryInfo info))
                return true;

            if (info.Attempts < MaxTransientPhotoRetries)
                return true;

            double secondsSince = (Stopwatch.GetTimestamp() - info.LastAttemptTimestamp) / (double)Stopwatch.Frequency;
            return secondsSince >= TransientPhotoRetryCooldown.TotalSeconds;
        }

        private static void RegisterTransientPhotoAttempt(long idDevice, long idUser, long? photoIdFaceState)
        {
            // Counts a send only for budgeted states; a tracker past the limit keeps its count, so
            // after each cooldown only one more send is allowed before the next wait.
            if (!HasRetryBudget(photoIdFaceState))
                return;

            var info = transientPhotoRetries.GetOrAdd(PhotoRetryKey(idDevice, idUser), _ => new PhotoRetryInfo());
            info.Attempts++;
            info.LastAttemptTimestamp = Stopwatch.GetTimestamp();
        }

        public bool CalculateImages(iDAccess.Device dev, db.Devices deviceDB, List<long?> listIdUsers, ref List<iDAccess.FaceImages> listImagesInsert, ref List<long> listUsersImageUpdate, ref List<long> listUsersImageDelete)
        {
            // Sorts each user into one list: send when the file exists, facial use is allowed, the
            // retry gate passes and the device has no image or an older one; otherwise fetch from
            // the device when it has an image and the database has no timestamp, an older one, or
            // no file while photoDeleted is false; otherwise delete when facial use is off or a
            // newer deletion is recorded. An empty id list returns true without contacting the
            // device.
            try
            {
                if (listIdUsers.Count == 0)
                {
                    return true;
                }

                // photoTimestamp is nullable and compared with lifted operators, so a null makes
                // every < or > test false; e.g. with device timestamp 100 and a null database
                // timestamp, sendPhoto needs userImage to be null, while photoToUpdate turns true
                // through !HasValue.
                var userImagesToSend = db.DAL.List<UserPhotoTimestamp>("SELECT u.id as idUser, u.canUseFacial, u.photoTimestamp, u.photoIdFaceState, u.photoDeleted FROM Users u where u.id in (" + String.Join<long?>(",", listIdUsers) + ")");
                // One call returns the timestamps of every image on the device; a null image_info
                // leaves every userImage null.
                var userImageTimestamp = dev.Command<ObjectResult>("user_list_images", null, "get_timestamp=1").image_info;

                int fotoNaoEnviadaContador = 0;
                var fotoNaoEnviadaAmostra = new List<string>();

                foreach (var user in userImagesToSend)
                {
                    // Every id passed in is a key of convertIds, since both come from the same
                    // user selection in FullSync; the indexer throws on any other key and the
                    // catch returns false.
                    var idDevice = convertIds[user.idUser];

                    var photoExists = Fotos.FileExists(user.idUser, Fotos.FotoTipo.USUARIO);
                    var userImage = userImageTimestamp is null ? null : userImageTimestamp.FirstOrDefault(u => u.user_id == idDevice);

                    // Envia a foto quando o equipamento não a possui ou possui uma versão mais antiga
                    var sendPhoto = photoExists && user.canUseFacial
                        && CanRetryPhotoSend(deviceDB.id.Value, user.idUser, user.photoIdFaceState)
                        && (userImage == null || userImage.timestamp < user.photoTimestamp);

                    // O equipamento tem uma foto mais recente que a do iDSecure
                    var photoToUpdate = userImage != null && user.canUseFacial
                        && (!user.photoTimestamp.HasValue || userImage.timestamp > user.photoTimestamp || (!photoExists && user.photoDeleted == false));

                    // Usuário sem facial ou foto removida no iDSecure
                    var photoIsDeleted = userImage != null
                        && (!user.canUseFacial || (user.photoDeleted == true && user.photoTimestamp > userImage.timestamp));

                    // Counts users with a local photo and facial use whose photo the device lacks
                    // but the retry gate blocked; only the first 20 are described in the summary
                    // log, with a reason built from the state and retry settings.
                    if (!sendPhoto && photoExists && userImage == null && user.canUseFacial)
                    {
                        fotoNaoEnviadaContador++;
                        if (fotoNaoEnviadaAmostra.Count < 20)
                        {
                            var estado = user.photoIdFaceState.HasValue ? user.photoIdFaceState.Value.ToString() : "NULL";
                            var motivo = HasRetryBudget(user.photoIdFaceState)
                                ? "photoIdFaceState=" + estado + ", tentativas de reenvio esgotadas (" + MaxTransientPhotoRetries + " seguidas; nova tentativa a cada " + (int)TransientPhotoRetryCooldown.TotalMinutes + " min)"
                                : "photoIdFaceState=" + estado + " (só reenvia se NULL/" + string.Join("/", PhotoStatesToRetry) + ")";
                            fotoNaoEnviadaAmostra.Add($"idUser={user.idUser} [{motivo}]");
                        }
                    }

                    if (sendPhoto)
                    {
                        var photoBase64 = Fotos.GetPhotoBase64(user.idUser, Fotos.FotoTipo.USUARIO);
                        if (photoBase64 != null)
                        {
                            // Se não tem timestamp, ou timestamp é zero, usa o horário atual
                            if (!user.photoTimestamp.HasValue || user.photoTimestamp.Value == 0)
                            {
                                // The substituted timestamp lives only on this object; it reaches
                                // the database when UpdatePhotoIdFaceState writes image.timestamp
                                // after the send.
                                user.photoTimestamp = BrileDex.Util.ConvertToUnixTimestamp(DateTime.Now);
                            }
                            listImagesInsert.Add(new iDAccess.FaceImages() { user_id = idDevice, timestamp = user.photoTimestamp.Value, image = photoBase64 });

                            // The attempt is counted when the image is queued, before the device
                            // has answered; when GetPhotoBase64 returns null nothing is queued or
                            // counted.
                            RegisterTransientPhotoAttempt(deviceDB.id.Value, user.idUser, user.photoIdFaceState);
                        }
                    }
                    else if (photoToUpdate)
                    {
                        listUsersImageUpdate.Add(idDevice);
                    }
                    else if (photoIsDeleted)
                    {
                        listUsersImageDelete.Add(idDevice);
                    }
                }

                Core.Tools.LogFile.Info($"Device id={deviceDB.id}, name={deviceDB.name}. Sincronismo da tabela: {typeof(iDAccess.FaceImages).Name}, Inserts={listImagesInsert.Count}, Updates={listUsersImageUpdate.Count}");

                if (fotoNaoEnviadaContador > 0)
                {
                    Core.Tools.LogFile.Info($"Device id={deviceDB.id}, name={deviceDB.name}. Fotos NÃO enviadas: {fotoNaoEnviadaContador} pessoa(s) têm foto no iDSecure e o equipamento não a possui, mas o envio foi ignorado. Exemplos: {string.Join("; ", fotoNaoEnviadaAmostra)}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "Sync image error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.FaceImages).Name + "| Stacktrace: " + ex.StackTrace);
                return false;
            }

        }

        static int GetMaxTemplatesForDevice(db.Devices deviceDB)
        {
            // iDBlock on firmware from 5.0.0 up to before 5.2.15 gets 6000, from 5.2.15 on 10000,
            // and older firmware gets Config.CatracaMaxTemplates capped at 2000; e.g. version 4.9
            // with a setting of 3000 gives 2000, with 1500 gives 1500. Other models get 6000 when
            // Flex or on 5.0.0 or later, else 2000. A versao string Version cannot parse makes the
            // constructor throw.
            iDAccess.DeviceModels model = deviceDB.Modelo;
            Version deviceVersion = new Version(deviceDB.versao);
            Version version50 = new Version("5.0.0");

            if (deviceDB.IsiDBlock())
            {
                Version ver52 = new Version("5.2.15");
                if (deviceVersion.CompareTo(version50) >= 0)
                {
                    if (deviceVersion.CompareTo(ver52) < 0) return 6000;
                    else return 10000;
                }
                else
                {
                    return Config.CatracaMaxTemplates <= 2000 ? Config.CatracaMaxTemplates : 2000;
                }
            }
            else
            {
                if (iDAccess.Device.IsFlex(model) || deviceVersion.CompareTo(version50) >= 0) return 6000;
                else return 2000;
            }
        }

        private void CalculateAccessRules(db.Devices deviceDB, ref List<iDAccess.Time_Spans> listTimeSpans, ref List<iDAccess.Time_Zones> listTimeZones, ref List<iDAccess.Access_Rule_Time_Zones> listAccessRuleTimeZone)
        {
            // Each schedule becomes a time zone with its own id and name plus one time span per
            // weekday whose end is greater than its start; a day whose end is at or before its
            // start gets no span. listTimeSpans and listTimeZones are replaced, while
            // listAccessRuleTimeZone is appended to.
            var listSchedules = db.DAL.List<Scheduls>();

            var listAccessRules = db.DAL.List<AccessRules>(GetsAccessRuleQuery((long)deviceDB.id));

            var listSchedulAccessRules = db.DAL.List<SchedulAccessRules>();
            // Only schedule links whose rule is allowed on this device are kept, as with the area
            // and group links.
            listSchedulAccessRules = listSchedulAccessRules.Where(x => listAccessRules.Select(o => o.id).Contains(x.idAccessRule)).ToList();

            listTimeSpans = new List<iDAccess.Time_Spans>();
            listTimeZones = new List<iDAccess.Time_Zones>();

            // O horário padrão (Conteudo.cs) já tem o id 1: o fixo "Sempre Liberado" só vai sem ele
            if (!listSchedules.Exists(x => x.id == 1))
            {
                // The built-in zone 1 spans 0 to 86399 on every weekday and all three holiday
                // flags; span id 1 cannot meet a schedule span, whose ids start at 10001 for any
                // schedule id of 1 or more.
                listTimeSpans.Add(new iDAccess.Time_Spans() { id = 1, end = 86399, start = 0, sun = 1, mon = 1, tue = 1, wed = 1, thu = 1, fri = 1, sat = 1, hol1 = 1, hol2 = 1, hol3 = 1, time_zone_id = 1 });
                listTimeZones.Add(new iDAccess.Time_Zones() { id = 1, name = "Sempre Liberado" });
            }

            foreach (var schedule in listSchedules)
            {
                listTimeZones.Add(new iDAccess.Time_Zones() { id = (long)schedule.id, name = schedule.name });

                // Span ids are schedule id × 10000 plus the weekday number, Sunday 1 to Saturday
                // 7; e.g. schedule 7 on Monday gives 70002. Every weekday span also sets hol1,
                // hol2 and hol3.
                if (schedule.sundayEnd > schedule.sundayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 1, time_zone_id = (long)schedule.id, start = schedule.sundayStart, end = schedule.sundayEnd, sun = 1, mon = 0, tue = 0, wed = 0, thu = 0, fri = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.mondayEnd > schedule.mondayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 2, time_zone_id = (long)schedule.id, start = schedule.mondayStart, end = schedule.mondayEnd, mon = 1, sun = 0, tue = 0, wed = 0, thu = 0, fri = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.tuesdayEnd > schedule.tuesdayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 3, time_zone_id = (long)schedule.id, start = schedule.tuesdayStart, end = schedule.tuesdayEnd, tue = 1, sun = 0, mon = 0, wed = 0, thu = 0, fri = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.wednesdayEnd > schedule.wednesdayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 4, time_zone_id = (long)schedule.id, start = schedule.wednesdayStart, end = schedule.wednesdayEnd, wed = 1, sun = 0, mon = 0, tue = 0, thu = 0, fri = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.thursdayEnd > schedule.thursdayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 5, time_zone_id = (long)schedule.id, start = schedule.thursdayStart, end = schedule.thursdayEnd, thu = 1, sun = 0, mon = 0, tue = 0, wed = 0, fri = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.fridayEnd > schedule.fridayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 6, time_zone_id = (long)schedule.id, start = schedule.fridayStart, end = schedule.fridayEnd, fri = 1, sun = 0, mon = 0, tue = 0, wed = 0, thu = 0, sat = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                if (schedule.saturdayEnd > schedule.saturdayStart)
                    listTimeSpans.Add(new iDAccess.Time_Spans() { id = (long)schedule.id * 10000 + 7, time_zone_id = (long)schedule.id, start = schedule.saturdayStart, end = schedule.saturdayEnd, sat = 1, sun = 0, mon = 0, tue = 0, wed = 0, thu = 0, fri = 0, hol1 = 1, hol2 = 1, hol3 = 1 });

                // Each schedule link becomes a rule and time-zone pair, using the schedule id as
                // the time zone id.
                foreach (var schedulAccessRule in listSchedulAccessRules.FindAll(x => x.idSchedul == schedule.id.Value))
                {
                    listAccessRuleTimeZone.Add(new iDAccess.Access_Rule_Time_Zones() { access_rule_id = schedulAccessRule.idAccessRule, time_zone_id = (long)schedule.id });
                }
            }
        }

        private bool CalculatePortals(db.Devices deviceDB, ref List<iDAccess.Portals> listPortalsInsert, ref List<iDAccess.Portals> listPortalsUpdate, ref List<iDAccess.Portals> listPortalsDelete,
            ref List<iDAccess.Portal_Actions> listPortalActionsInsert, ref List<iDAccess.Portal_Actions> listPortalActionsDelete,
            ref List<iDAccess.Access_Rule_Validations> listAccessRuleValidatios)
        {
            // Builds portals from this device's relays in one of three layouts and returns only
            // the result of the SyncSend on portals. Portal ids are positions in the relay list
            // starting at 1. It reads listAreasDB and dev, so LoadDBData and the dev assignment
            // must run first.
            var listDeviceRelays = db.DAL.List<DeviceRelays>("idDevice = @value1", null, 0, 0, deviceDB.id);
            var listAccessRuleTypes = db.DAL.List<TypeAccessRules>();

            List<iDAccess.Portals> listPortalsDB = new List<iDAccess.Portals>();
            List<iDAccess.Portal_Actions> listPortalActions = new List<iDAccess.Portal_Actions>();
            listAccessRuleValidatios = new List<iDAccess.Access_Rule_Validations>();

            if (deviceDB.Modelo == DeviceModels.iDFace && deviceDB.idfaceCount != null && deviceDB.idfaceCount > 0)
            {
                // With urn set, every TypeAccessRules row whose idType is 1 gets validation_id 1,
                // keyed by that row's id; the validation list is reset above, so without urn it
                // stays empty.
                if (deviceDB.urn)
                {
                    var listTypeAccessRules = listAccessRuleTypes.FindAll(x => x.idType == 1);
                    foreach (var typeAccessRule in listTypeAccessRules)
                    {
                        listAccessRuleValidatios.Add(new iDAccess.Access_Rule_Validations() { access_rule_id = (long)typeAccessRule.id, validation_id = 1 });
                    }
                }


                for (int index = 1; index <= listDeviceRelays.Count; index++)
                {
                    // Quando iDFace numero de catracas é suportado
                    var deviceRelay = listDeviceRelays[index - 1];
                    // A relay whose idAreaTo is not in listAreasDB leaves areaTo null, and reading
                    // its name throws into FullSync's catch.
                    var areaTo = listAreasDB.Find(x => x.id == deviceRelay.idAreaTo);

                    listPortalsDB.Add(new iDAccess.Portals() { id = index, name = "TO: " + areaTo.name, area_from_id = deviceRelay.idAreaFrom, area_to_id = deviceRelay.idAreaTo });
                    listPortalActions.Add(new iDAccess.Portal_Actions() { portal_id = index, action_id = deviceRelay.relay });
                }
            }
            else if (deviceDB.IsiDBlock())
            {
                if (deviceDB.urn)
                {
                    var listTypeAccessRules = listAccessRuleTypes.FindAll(x => x.idType == 1);
                    foreach (var typeAccessRule in listTypeAccessRules)
                    {
                        listAccessRuleValidatios.Add(new iDAccess.Access_Rule_Validations() { access_rule_id = (long)typeAccessRule.id, validation_id = 1 });
                    }
                }

                // Any relay count other than one is logged and no portal is built, so SyncSend
                // queues every portal on the device for deletion.
                if (listDeviceRelays.Count != 1)
                {
                    Core.Tools.LogFile.Error(new Exception("IdBlock com deviceRelays não válido e seu portal não será sincronizado: idDevice=" + deviceDB.id + ", deviceName=" + deviceDB.name + ". Quantidades de deviceRelay=" + listDeviceRelays.Count));
                }
                else
                {
                    var deviceRelay = listDeviceRelays[0];
                    var areaTo = listAreasDB.Find(x => x.id == deviceRelay.idAreaTo);
                    var areaFrom = listAreasDB.Find(x => x.id == deviceRelay.idAreaFrom);

                    // Portal 1 runs from idAreaFrom to idAreaTo and portal 2 the other way; portal
                    // 2's name marks the exit and, with urn, the urn.
                    listPortalsDB.Add(new iDAccess.Portals() { id = 1, name = "(Entrada) " + areaTo.name, area_from_id = deviceRelay.idAreaFrom, area_to_id = deviceRelay.idAreaTo });
                    listPortalsDB.Add(new iDAccess.Portals() { id = 2, name = "(Saída" + (deviceDB.urn ? " e Urna" : "") + ") " + areaFrom.name, area_from_id = deviceRelay.idAreaTo, area_to_id = deviceRelay.idAreaFrom });
                }
            }
            else
            {
                for (int index = 1; index <= listDeviceRelays.Count; index++)
                {
                    var deviceRelay = listDeviceRelays[index - 1];
                    var areaTo = listAreasDB.Find(x => x.id == deviceRelay.idAreaTo);
                    // Other models get one portal per relay with both area ids set to the relay's
                    // destination.
                    listPortalsDB.Add(new iDAccess.Portals() { id = index, name = "TO: " + areaTo.name, area_from_id = deviceRelay.idAreaTo, area_to_id = deviceRelay.idAreaTo });

                    // iDFlex - relay igual a 3 envia comando para abrir ambos relés - 19/05/2021
                    if (iDAccess.Device.HasTwoRelays(deviceDB.Modelo) && deviceRelay.relay == 3)
                    {
                        listPortalActions.Add(new iDAccess.Portal_Actions() { portal_id = index, action_id = 1 });
                        listPortalActions.Add(new iDAccess.Portal_Actions() { portal_id = index, action_id = 2 });
                    }
                    else
                    {
                        listPortalActions.Add(new iDAccess.Portal_Actions() { portal_id = index, action_id = deviceRelay.relay });
                    }
                }
            }

            var syncPortalsSuccess = SyncSend(dev, deviceDB, listPortalsDB, listPortalsInsert, listPortalsUpdate, listPortalsDelete);
            // Only iDFlex devices have portal actions reconciled, and not by a diff: every action
            // on the device is queued for deletion and every computed one for insertion. For other
            // models both action lists stay empty.
            if (deviceDB.Modelo == DeviceModels.iDFlex)
            {
                listPortalActionsDelete = dev.List<iDAccess.Portal_Actions>().ToList();
                listPortalActionsInsert = listPortalActions.ToList();
            }
            return syncPortalsSuccess;
        }

        public static string GetsAccessRuleQuery(long idDevice)
        {
            // Selects rules bound to no device or to this one; a rule bound only to other devices
            // is left out. LoadDBData and CalculateAccessRules both use it, so both work on the
            // same rule set.
            string query = "SELECT ar.* from AccessRules ar left join deviceaccessrules dar on ar.id = dar.idAccessRule " +
                "\r\nwhere dar.idDevice is null or dar.idDevice = " + idDevice;

            return query;
        }

        private static string GetIDsAccessRuleQuery(long idDevice)
        {
            // Same filter as GetsAccessRuleQuery, returning only rule ids.
            string query = "SELECT ar.id from AccessRules ar left join deviceaccessrules dar on ar.id = dar.idAccessRule " +
                "\r\nwhere dar.idDevice is null or dar.idDevice = " + idDevice;

            return query;
        }

        private static string GetIDsUserAccessRules(long idDevice, List<long> idAreas)
        {
            string ids = string.Join(",", idAreas);

            // User ids holding a direct rule that covers one of the given areas and is unbound or
            // bound to this device.
            string query = "SELECT uar.idUser from useraccessrules uar " +
            "\r\nleft join deviceaccessrules dar on uar.idAccessRule = dar.idAccessRule" +
            "\r\ninner join areaAccessRules aar on aar.idAccessRule = uar.idAccessRule" +
            "\r\nwhere aar.idarea in (" + ids + ") and (dar.idDevice is null or dar.idDevice = " + idDevice + ")";

            return query;
        }


        private static string GetIDsGroupsAccessRules(long idDevice, List<long> idAreas)
        {
            string ids = string.Join(",", idAreas);

            // Same area and device filter, reached through group membership and the group's rules.
            string query = "SELECT ug.idUser from usergroups ug " +
            "\r\ninner join groupaccessrules gar on ug.idGroup = gar.idGroup" +
            "\r\nleft join deviceaccessrules dar on gar.idAccessRule = dar.idAccessRule" +
            "\r\ninner join areaAccessRules aar on aar.idAccessRule = gar.idAccessRule" +
            "\r\nwhere aar.idarea in (" + ids + ") and (dar.idDevice is null or dar.idDevice = " + idDevice + ")";

            return query;
        }

        private static string GetIDsTypeAccessRules(long idDevice, List<long> idAreas)
        {
            string idsAreas = string.Join(",", idAreas);

            // Same area and device filter, reached through the user's type and the rules of that
            // type.
            string query = "SELECT u.id from users u " +
            "\r\ninner join typeaccessrules tar on u.idType = tar.idType" +
            "\r\nleft join deviceaccessrules dar on tar.idAccessRule = dar.idAccessRule" +
            "\r\ninner join areaAccessRules aar on aar.idAccessRule = tar.idAccessRule" +
            "\r\nwhere aar.idarea in (" + idsAreas + ") and (dar.idDevice is null or dar.idDevice = " + idDevice + ")";

            return query;
        }

        private static string GetIDsUsersDevice(long idDevice, List<long> idAreas)
        {
            // UNION ALL keeps duplicate user ids, which ListUsersDevice absorbs by using the
            // result only inside id IN (...).
            string query = GetIDsUserAccessRules(idDevice, idAreas) + " union all " + GetIDsGroupsAccessRules(idDevice, idAreas) + " union all " + GetIDsTypeAccessRules(idDevice, idAreas);

            return query;
        }

        private static List<long> GetIDsAreas(long idDevice)
        {
            // Areas that are the destination of any relay of this device, each listed once; relay
            // origins do not count.
            return db.DAL.List<Access.Areas>("SELECT distinct a.id from Areas a inner join DeviceRelays dr on dr.idAreaTo = a.id and dr.idDevice = " + idDevice).Select(x => x.id.Value).ToList();
        }

        public static List<db.Users> ListUsersDevice(long idDevice, bool enterprise)
        {
            // Selects users reached through a direct, group or type rule for one of the device's
            // areas, inside dateStartLimit and dateLimit when set, both compared with the
            // database's own current date, and not blacklisted, inactive or deleted; enterprise
            // adds contingency = 1. Rows come ordered by id.
            var queryStart = "SELECT * from Users u where id in (";

            string dtNow = db.DAL.GetCurrentDateByDB();
            string dateLimitCheck = " u.dateLimit > " + dtNow;
            string dateStartLimitCheck = " u.dateStartLimit < " + dtNow;
            var idAreas = GetIDsAreas(idDevice);

            // Como não há áreas no device, não é possível sincronizar usuários
            if (idAreas.Count == 0) return new List<db.Users>();

            var queryUsers = GetIDsUsersDevice(idDevice, idAreas);
            var queryEnd = ") and (u.datelimit is null or " + dateLimitCheck + ") and (u.dateStartLimit is null or " + dateStartLimitCheck + ")"
                + " and u.blackList = 0 and u.inativo = 0 and u.deleted = 0 " + (enterprise ? " and u.contingency = 1" : "");
            var queryOrder = " order by u.id ";

            var queryFinal = queryStart + queryUsers + queryEnd + queryOrder;

            return db.DAL.List<db.Users>(queryFinal);
        }

        public static bool Delete<ClassDevice>(iDAccess.Device dev, List<ClassDevice> listClass) where ClassDevice : iDAccess.GenericObject, new()
        {
            // Destroys all listed objects by id in one DestroyRange call; an empty list sends
            // nothing and returns true, and an exception returns false without logging.
            try
            {
                if (listClass.Count > 0)
                {
                    var listClassToDelete = listClass.Select(x => x.id).ToArray();

                    dev.DestroyRange<ClassDevice>(listClassToDelete);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DeleteNtoN<ClassDevice>(iDAccess.Device dev, List<ClassDevice> listClass) where ClassDevice : iDAccess.GenericItem, new()
        {
            // Destroys link rows one call each; the first failure stops the loop with earlier rows
            // already removed, logs the message, and logs a jsonResult property through reflection
            // when the exception type has one, swallowing any failure of that lookup.
            try
            {
                foreach (var areaAccessRuleDevice in listClass)
                {
                    dev.Destroy(areaAccessRuleDevice);
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                try
                {
                    Core.Tools.LogFile.Info(ex.GetType().GetProperty("jsonResult").GetValue(ex).ToString());
                }
                catch { }
                return false;
            }
        }

        public static bool Update<ClassDevice>(iDAccess.Device dev, List<ClassDevice> listClass) where ClassDevice : iDAccess.GenericObject, new()
        {
            // Modifies objects by id one request at a time; an exception leaves the rest unsent
            // and is logged the same way as in DeleteNtoN.
            try
            {
                foreach (var classUpdate in listClass)
                {
                    dev.Modify<ClassDevice>(classUpdate.id, classUpdate);
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                try
                {
                    Core.Tools.LogFile.Info(ex.GetType().GetProperty("jsonResult").GetValue(ex).ToString());
                }
                catch { }
                return false;
            }
        }

        public static bool Insert<ClassDevice>(iDAccess.Device dev, List<ClassDevice> listClass) where ClassDevice : iDAccess.GenericObject, new()
        {
            // Sends the whole list in one AddRange call when it is not empty; failures are logged
            // the same way as in DeleteNtoN and return false.
            try
            {
                if (listClass.Count > 0)
                {
                    dev.AddRange(listClass);
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                try
                {
                    Core.Tools.LogFile.Info(ex.GetType().GetProperty("jsonResult").GetValue(ex).ToString());
                }
                catch { }
                return false;
            }
        }
        public static bool Insert<ClassDevice>(iDAccess.Device dev, ClassDevice classDevice) where ClassDevice : iDAccess.GenericObject, new()
        {
            // Single-object form of Insert, with the same logging and false on failure.
            try
            {
                dev.Add(classDevice);
                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                try
                {
                    Core.Tools.LogFile.Info(ex.GetType().GetProperty("jsonResult").GetValue(ex).ToString());
                }
                catch { }
                return false;
            }
        }

        public static bool InsertNtoN<ClassDevice>(iDAccess.Device dev, List<ClassDevice> listClass) where ClassDevice : iDAccess.GenericItem, new()
        {
            // Same as the list Insert, for link types constrained to GenericItem instead of
            // GenericObject.
            try
            {
                if (listClass.Count > 0)
                {
                    dev.AddRange(listClass);
                }
                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                try
                {
                    Core.Tools.LogFile.Info(ex.GetType().GetProperty("jsonResult").GetValue(ex).ToString());
                }
                catch { }
                return false;
            }
        }

        public static bool SyncSend<ClassDevice>(iDAccess.Device dev, db.Devices deviceDB, List<ClassDevice> listClassDeviceIDSecure,
            List<ClassDevice> listClassDeviceToAdd, List<ClassDevice> listClassDeviceToUpdate, List<ClassDevice> listClassDeviceToDelete,
            bool deleteDataNotInIDSecure = true) where ClassDevice : iDAccess.GenericObject, new()
        {
            try
            {
                // Diffs one id-keyed table without writing: a database object whose id is on the
                // device goes to update when IsEquals says they differ, one with no device match
                // goes to add, and with deleteDataNotInIDSecure each device object whose id is
                // absent from the database list goes to delete. e.g. database ids {1,2,3} and
                // device ids {2,3,4} with 3 changed give add {1}, update {3}, delete {4}. Lookups
                // are linear scans.
                var listClassDeviceDevice = dev.List<ClassDevice>();

                foreach (var classDevice in listClassDeviceIDSecure)
                {
                    var groupDBId = classDevice.id;
                    var deviceClass = listClassDeviceDevice.FirstOrDefault(x => x.id == groupDBId);
                    if (deviceClass != null)
                    {
                        if (!classDevice.IsEquals(deviceClass))
                            listClassDeviceToUpdate.Add(classDevice);
                    }
                    else
                        listClassDeviceToAdd.Add(classDevice);
                }
                if (deleteDataNotInIDSecure)
                {
                    foreach (var classDevice in listClassDeviceDevice)
                    {
                        var deviceClass = listClassDeviceIDSecure.FirstOrDefault(x => x.id == classDevice.id);
                        if (deviceClass == null)
                            listClassDeviceToDelete.Add(classDevice);
                    }
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela: "
                    + typeof(ClassDevice).Name + ". Deletes=" + listClassDeviceToDelete.Count
                    + ", updates=" + listClassDeviceToUpdate.Count + ", Inserts=" + listClassDeviceToAdd.Count);

                return true;
            }
            catch (cidException ex)
            {

                // For device errors the JSON reply is included in the log; both catches return
                // false so the caller only clears its flag.
                Core.Tools.LogFile.Error(ex, "SyncFull error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(ClassDevice).Name + ". JSON:" + ex.jsonResult);

                return false;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "SyncFull error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(ClassDevice).Name);

                return false;
            }
        }
        public static bool SyncSendNtoN<ClassDevice>(iDAccess.Device dev, db.Devices deviceDB, List<ClassDevice> listClassDeviceIDSecure,
            List<ClassDevice> listClassDeviceToAdd, List<ClassDevice> listClassDeviceToDelete) where ClassDevice : iDAccess.GenericItem, new()
        {
            try
            {
                // Link tables have no own id, so matching is by IsEquals in both directions and a
                // link is only added or deleted, never updated; e.g. database {(1,10),(2,10)} and
                // device {(2,10),(3,10)} give add (1,10) and delete (3,10).
                var listClassDeviceDevice = dev.List<ClassDevice>().ToList();

                foreach (var areaAccessRuleDB in listClassDeviceIDSecure)
                {
                    var deviceClass = listClassDeviceDevice.FirstOrDefault(x => areaAccessRuleDB.IsEquals(x));
                    if (deviceClass == null)
                        listClassDeviceToAdd.Add(areaAccessRuleDB);
                }
                foreach (var areaAccessRuleDevice in listClassDeviceDevice)
                {
                    var deviceClass = listClassDeviceIDSecure.FirstOrDefault(x => x.IsEquals(areaAccessRuleDevice));
                    if (deviceClass == null)
                        listClassDeviceToDelete.Add(areaAccessRuleDevice);
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela: "
                    + typeof(ClassDevice).Name + ". Deletes=" + listClassDeviceToDelete.Count
                     + ", Inserts=" + listClassDeviceToAdd.Count);

                return true;
            }
            catch (cidException ex)
            {

                Core.Tools.LogFile.Error(ex, "SyncFullNN error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(ClassDevice).Name + ". JSON:" + ex.jsonResult);

                return false;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "SyncFullNN error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(ClassDevice).Name);

                return false;
            }
        }

        public static bool SyncSendNtoNUserGroups(iDAccess.Device dev, db.Devices deviceDB, List<iDAccess.User_Groups> listClassDeviceIDSecure,
            ref List<iDAccess.User_Groups> listClassDeviceToAdd, ref List<iDAccess.User_Groups> listClassDeviceToDelete)
        {
            try
            {
                // Diffs user-group links with User_Groups_IEquality, and Distinct queues each pair
                // once. Unlike the other diff helpers it rethrows, and the lists come back through
                // ref.
                var listClassDeviceDevice = dev.List<iDAccess.User_Groups>().ToList();

                // Ao comparar os grupos do banco com os grupos do device, é um problema muito grande para os usuários visitantes
                // Pois os grupos do device vão ser diferentes (id 1000) portanto acaba excluindo e inserindo eternamente no sincronismo deles
                listClassDeviceToAdd = listClassDeviceIDSecure.Except(listClassDeviceDevice, new User_Groups_IEquality()).Distinct(new User_Groups_IEquality()).ToList();
                listClassDeviceToDelete = listClassDeviceDevice.Except(listClassDeviceIDSecure, new User_Groups_IEquality()).Distinct(new User_Groups_IEquality()).ToList();

                // Se os grupos que vão ser deletados, for visitantes, os dados não podem ser removidos, a grande maioria dos visitantes vai cair aqui
                if (listClassDeviceToDelete.Count > 0)
                {
                    // The delete list is cut down to links whose user_id matches the idDevice of
                    // some Users row; links of device users unknown to the database stay on the
                    // device.
                    var deviceIds = listClassDeviceToDelete.Select(x => x.user_id);
                    var listUsersVisitantes = db.DAL.List<db.Users>("idDevice in (" + string.Join(",", deviceIds) + ")");
                    // One query above fetched all candidate Users rows; the loop walks backwards
                    // so RemoveAt does not shift entries still to be checked.
                    for (int index = listClassDeviceToDelete.Count - 1; index >= 0; index--)
                    {
                        var groupToDelete = listClassDeviceToDelete[index];
                        if (listUsersVisitantes.Find(x => x.idDevice == groupToDelete.user_id) == null)
                        {
                            listClassDeviceToDelete.RemoveAt(index);
                        }
                    }
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela: "
                    + typeof(iDAccess.User_Groups).Name + ". Deletes=" + listClassDeviceToDelete.Count
                     + ", Inserts=" + listClassDeviceToAdd.Count);

                return true;
                
            }
            catch (cidException ex)
            {
                Core.Tools.LogFile.Error(ex, "SyncFullNN error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.User_Groups).Name + ". JSON:" + ex.jsonResult);
                throw ex;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "SyncFullNN error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.User_Groups).Name);
                throw ex;
            }
        }
        /// <summary>
        /// Equality defers to IsEquals; the hash XORs the user_id and group_id hashes, so Except
        /// and Distinct only compare within buckets of that pair, e.g. (5,1000) and (1000,5) share
        /// a bucket and IsEquals tells them apart.
        /// </summary>
        internal class User_Groups_IEquality : IEqualityComparer<User_Groups>
        {
            public bool Equals(User_Groups x, User_Groups y)
            {
                return x.IsEquals(y);
            }

            public int GetHashCode(User_Groups obj)
            {
                return obj.user_id.GetHashCode() ^ obj.group_id.GetHashCode();
            }
        }

        /// <summary>
        /// Only to common users, not users in Users table
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="listUsers"></param>
        /// <returns></returns>
        public static bool CalculateAndSendAdmin(iDAccess.Device dev, List<db.Users> listUsers)
        {
            try
            {
                // Admin roles are rebuilt, not diffed: TryDestroyAll is asked to clear every
                // User_Roles row, then one admin role per admin user is added, keyed by the stored
                // idDevice. With no admin users the device is left with no admin roles.
                var listUsersRoles = listUsers.FindAll(x => x.admin == true).Select(x => new iDAccess.User_Roles() { user_id = (long)x.idDevice, RoleType = iDAccess.RoleTypes.admin }).ToList();
                dev.TryDestroyAll<iDAccess.User_Roles>();
                dev.AddRange(listUsersRoles, 250, false);

                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                return false;
            }
        }
        public static bool CalculateAndSendAdmin(iDAccess.Device dev, db.Users user)
        {
            // Adds one admin role for a single user and returns true without any device call when
            // the user is not admin; failures are logged and return false.
            try
            {
                // Se o usuário não tiver a flag de admin, não vai conseguir o acesso administrativo mesmo sendo staff
                if (user.admin)
                {
                    var user_roles = new iDAccess.User_Roles() { user_id = (long)user.idDevice, RoleType = iDAccess.RoleTypes.admin };
                    dev.Add(user_roles);
                }

                return true;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Info(ex.Message);
                return false;
            }
        }

        private void CalculateUsers(iDAccess.Device dev, db.Devices deviceDB, List<iDAccess.Users> listUsers, bool hasFace, ref List<iDAccess.Users> listUsersToAdd, ref List<iDAccess.Users> listUsersToUpdate, ref List<iDAccess.Users> listUsersToDelete)
        {
            try 
            {
                // Diffs users by device id: users not on the device go to add and existing ones go
                // to update when IsEquals differs. For face devices a new user's image_timestamp
                // is set to 0 and an existing user's is copied from the device before comparing,
                // so that field never causes an update. Errors are logged and rethrown.
                var listUsersDevice = dev.List<iDAccess.Users>();
                listUsersToAdd = new List<iDAccess.Users>();
                listUsersToUpdate = new List<iDAccess.Users>();
                listUsersToDelete = new List<iDAccess.Users>();

                foreach (var user in listUsers)
                {
                    var groupDBId = user.id;
                    var deviceClass = listUsersDevice.FirstOrDefault(x => x.id == groupDBId);

                    if (deviceClass == null)
                    {
                        // Face tem icone de timestamp na catraca
                        if (hasFace)
                        {
                            user.image_timestamp = 0;
                        }
                        listUsersToAdd.Add(user);
                    }
                    else
                    {
                        // Não comparar catracas com o campo de timestamp, pois sempre estará diferente
                        if (hasFace)
                        {
                            // Ignorar catracas - Icone timestamp não suportado
                            user.image_timestamp = deviceClass.image_timestamp;

                            if (!user.IsEquals(deviceClass))
                            {
                                listUsersToUpdate.Add(user);
                            }
                        }
                        else if (!user.IsEquals(deviceClass))
                        {
                            listUsersToUpdate.Add(user);
                        }
                    }
                }

                // A device user absent from this run's list is deleted only if some Users row
                // carries that idDevice, so users unknown to the database stay. A user still in
                // the list is deleted when every Users row with its idDevice has deleted set; e.g.
                // rows with deleted 1 and 0 give MIN 0 and the user stays.
                if (listUsersDevice.Length > 0)
                {
                    var listUserDeleted = new List<long>();
                    // MySQL gets deleted + 0 and other databases CAST(deleted as INT) so MIN can
                    // work on the flag as a number.
                    if (db.DAL.IsMySql)
                    {
                        var listUsersDeletedTable = db.DAL.Select("SELECT idDevice FROM Users where idDevice in (" + String.Join(",", listUsersDevice.Select(x => x.id).ToList()) + ") group by idDevice having MIN(deleted + 0) = 1");
                        for (var i = 0; i < listUsersDeletedTable.Rows.Count; i++)
                        {
                            listUserDeleted.Add(Util.GetLong(listUsersDeletedTable.Rows[i]["idDevice"]));
                        }
                    }
                    else
                    {
                        var listUsersDeletedTable = db.DAL.Select("SELECT idDevice FROM Users where idDevice in (" + String.Join(",", listUsersDevice.Select(x => x.id).ToList()) + ") group by idDevice having MIN(CAST(deleted as INT)) > 0");
                        for (var i = 0; i < listUsersDeletedTable.Rows.Count; i++)
                        {
                            listUserDeleted.Add(Util.GetLong(listUsersDeletedTable.Rows[i]["idDevice"]));
                        }
                    }

                    // Verifica quais usuários foram, possivelmente, deletados no IDSecure.
                    var idsIdDevice = listUsersDevice.Select(x => x.id);
                    var usersDB = db.DAL.List<db.Users>("SELECT idDevice from users where idDevice in (" + String.Join(",", idsIdDevice) + ")");
                    foreach (var user in listUsersDevice)
                    {
                        if (!listUsers.Exists(x => x.id == user.id))
                        {
                            if (usersDB.Find(x => x.idDevice == user.id) != null)
                            {
                                listUsersToDelete.Add(user);
                            }
                        }
                        else if (listUserDeleted.Find(x => x == user.id) > 0) // Quando a flag deleted for igual a 1
                        {
                            listUsersToDelete.Add(user);
                        }
                    }
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela: "
                    + typeof(iDAccess.Users).Name + ". Updates=" + listUsersToUpdate.Count + ", Inserts=" + listUsersToAdd.Count
                    + ", delete: " + listUsersToDelete.Count);
            }
            catch (cidException e)
            {
                Core.Tools.LogFile.Error(e, "SyncFull error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.Users).Name + ". JSON:" + e.jsonResult);
                throw;
            }
            catch (Exception e)
            {
                Core.Tools.LogFile.Error(e, "SyncFull error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.Users).Name);
                throw;
            }
        }

        private bool CalculateCards(iDAccess.Device dev, iDSecure.db.Devices deviceDB, string listIdUsers, ref List<iDAccess.Cards> listCardsInsert, ref List<iDAccess.Cards> listCardsUpdate, ref List<iDAccess.Cards> listCardsDestroy)
        {
            try
            {
                // Diffs cards by card value, not id: a database card whose value is on the device
                // goes to update only when its user differs, otherwise to insert with its id
                // cleared to 0. Errors return false and leave the lists as far as they were
                // filled.
                var listCardsDB = db.DAL.List<iDSecure.db.Cards>("idUser in (" + listIdUsers + ")");
                var listCardsConverted = listCardsDB.Select(x => x.ConvertDevice(convertIds)).ToList();

                var listCardsDevice = dev.List<iDAccess.Cards>();

                foreach (var classCard in listCardsConverted)
                {
                    var deviceCard = listCardsDevice.FirstOrDefault(x => x.value == classCard.value);
                    if (deviceCard != null)
                    {
                        if (classCard.user_id != deviceCard.user_id)
                            listCardsUpdate.Add(classCard);
                    }
                    else
                        listCardsInsert.Add(classCard);
                }

                listCardsInsert.ForEach(x => x.id = 0);

                // With DeleteUnbindedFromDevice, every device card whose value is absent from this
                // run's cards is destroyed, whoever holds it.
                if (Config.DeleteUnbindedFromDevice)
                {
                    foreach (var classDevice in listCardsDevice)
                    {
                        var deviceClass = listCardsConverted.FirstOrDefault(x => x.value == classDevice.value);
                        if (deviceClass == null)
                            listCardsDestroy.Add(classDevice);
                    }
                }

                // Remove da catraca apenas os cartões de usuários sincronizados que não existem mais no banco
                if (!Config.DeleteUnbindedFromDevice && Config.SyncRemovedCardsToDevice)
                {
                    // Otherwise only absent cards held by users of this run are candidates, and
                    // each is kept if any Users row with that idDevice still has a card whose
                    // NumberToDevice equals it; e.g. device user 12 holding 500 and 600 while the
                    // run lists only 500 loses 600 unless such a card still converts to 600.
                    var dbCardValues = new HashSet<long>(listCardsConverted.Select(x => x.value));

                    var removedCardsDevice = listCardsDevice
                        .Where(x => convertIdDevices.ContainsKey(x.user_id) && !dbCardValues.Contains(x.value))
                        .ToList();

                    if (removedCardsDevice.Count > 0)
                    {
                        var userIdsAffected = string.Join(",", removedCardsDevice.Select(x => x.user_id).Distinct());
                        var cardsStillInDb = new HashSet<long>(
                            db.DAL.List<iDSecure.db.Cards>("idUser IN (SELECT id FROM Users WHERE idDevice IN (" + userIdsAffected + "))")
                                .Select(x => x.NumberToDevice));

                        listCardsDestroy.AddRange(removedCardsDevice.Where(x => !cardsStillInDb.Contains(x.value)));
                    }
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela: "
                    + typeof(iDAccess.Cards).Name + ". Updates=" + listCardsUpdate.Count + ", Inserts=" + listCardsInsert.Count + ", Destroys=" + listCardsDestroy.Count);

                return true;
            }
            catch (cidException ex)
            {
                Core.Tools.LogFile.Error(ex, "Sync card error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.Cards).Name + ". JSON:" + ex.jsonResult);
                return false;
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex, "Sync card error. Device id=" + deviceDB.id + ", name=" + deviceDB.name + ", Tabela=" + typeof(iDAccess.Cards).Name + "| Stacktrace: " + ex.StackTrace);
                return false;
            }
        }

        private void CalculateTemplates(iDAccess.Device dev, iDSecure.db.Devices deviceDB, string listIDUsers, ref List<iDAccess.Templates> listTemplatesInsert, ref List<iDAccess.Templates> listTemplatesDestroy)
        {
            try
            {
                // Counts non-empty templates per user in the database and per device user on the
                // device to choose what to send; inserts are capped by GetMaxTemplatesForDevice
                // against the device's current count. Errors are logged and rethrown.
                int deviceModelMax = GetMaxTemplatesForDevice(deviceDB);
                var listIDsDevice = dev.Command<ObjectResult>("load_objects", new ObjectRequest<iDAccess.Templates, WhereObjects> { fields = new string[] { "id", "user_id" }, limit = 0 }).templates;
                // SQL Server compares templateDevice with '' only after CONVERT to VARCHAR; other
                // databases compare the column directly.
                string templateConvert = db.DAL.IsMsSql ? "CONVERT(VARCHAR, templateDevice)" : "templateDevice";
                var templateDBConvert = db.DAL.List<UserTemplateCount>("SELECT u.id as idUser, count(t.id) as countTemplates from Users u inner join Templates t on u.id=t.idUser where u.id in (" + listIDUsers + ") and t.templateDevice is not null and " + templateConvert + " <> '' group by u.id ");
                var usersNotSync = new List<long>();
                var usersSyncUpdate = new List<long>();
                var listTemplatesDeviceclassCount = listIDsDevice.GroupBy(n => n.user_id).Select(x => new UserTemplateCount(x.Key, x.Count())).ToList();
                // Outside iDSecureFacial mode templates always sync; in that mode only iDFace
                // units with hasBio and a positive idfaceCount do.
                var syncTemplateDevice = Config.Mode != Device.OnlineMode.iDSecureFacial ||
                    (deviceDB.Modelo == DeviceModels.iDFace && (bool)deviceDB.hasBio && deviceDB.idfaceCount != null && deviceDB.idfaceCount > 0);
                // Independente de ser necessária a sincronização dos templates, calculando se tem aumento de templates
                foreach (var templatesDevice in templateDBConvert)
                {
                    // The count query uses the same id list that fills convertIds, so the indexer
                    // finds every key.
                    var userID = new long?(convertIds[templatesDevice.idUser]);
                    var deviceClass = listTemplatesDeviceclassCount.FirstOrDefault(x => x.idUser == userID);
                    if (deviceClass == null && syncTemplateDevice)
                    {
                        usersNotSync.Add(templatesDevice.idUser);
                    }
                    else if (deviceClass != null && syncTemplateDevice)
                    {
                        // Only a rise in count marks a user for update; a device count equal to or
                        // above the database count leaves the user alone.
                        if (deviceClass.countTemplates < templatesDevice.countTemplates)
                            usersSyncUpdate.Add(templatesDevice.idUser);
                    }
                    else
                    {
                        // Without syncTemplateDevice every device template is queued for destroy
                        // and each user is queued for a full send.
                        listTemplatesDestroy = listIDsDevice.ToList();
                        usersNotSync.Add(templatesDevice.idUser);
                    }
                }

                listTemplatesInsert = new List<iDAccess.Templates>();

                if (usersNotSync.Count > 0)
                {
                    var usersSyncInsert = string.Join(",", usersNotSync);
                    var templatesDbLoadInsert = db.DAL.List<db.Templates>("idUser in (" + usersSyncInsert + ") and templateDevice is not null and " + templateConvert + " <> ''").Select(x => x.ConvertDevice(convertIds)).ToList();

                    // e.g. cap 6000, 5800 on the device and 500 loaded: 6300 is not below 6000, so
                    // GetRange takes the first 200; with 6000 or more already on the device
                    // nothing is taken and the limit is logged.
                    if (listIDsDevice.Length + templatesDbLoadInsert.Count < deviceModelMax)
                    {
                        listTemplatesInsert.AddRange(templatesDbLoadInsert);
                    }
                    else
                    {
                        if (deviceModelMax - listIDsDevice.Length > 0)
                        {
                            var listTemplatesToInsertNotSync = templatesDbLoadInsert.GetRange(0, deviceModelMax - listIDsDevice.Length);
                            listTemplatesInsert.AddRange(listTemplatesToInsertNotSync);
                            Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Devido ao limite de " + deviceModelMax + " templates no device, estao sendo enviados " + (deviceModelMax - listIDsDevice.Length) + " dos " + templatesDbLoadInsert.Count + " calculados.");
                        }
                        else
                            Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". A quantidade de templates no device atingiu o limite de " + deviceModelMax + " templates.");
                    }
                }

                if (usersSyncUpdate.Count > 0)
                {
                    ObjectRequest<iDAccess.Templates, WhereCondicionalTemplate> listTemplatesToUpdate = new ObjectRequest<iDAccess.Templates, WhereCondicionalTemplate>();
                    listTemplatesToUpdate.limit = 0;
                    listTemplatesToUpdate.where = new WhereCondicionalTemplate() { templates = new WhereTemplate() { user_id = new WhereFields() { In = usersSyncUpdate.Select(x => convertIds[x]).ToArray() } } };

                    var templatesDbLoadUpdate = db.DAL.List<db.Templates>("idUser in (" + string.Join(",", usersSyncUpdate) + ")  and templateDevice is not null and " + templateConvert + " <> ''");
                    var listTemplatesDeviceToUpdate = dev.Command<ObjectResult>("load_objects", listTemplatesToUpdate).templates;
                    foreach (var template in templatesDbLoadUpdate)
                    {
                        var templateConverted = template.ConvertDevice(convertIds);
                        // A template counts as present when both content and device user id match
                        // one the device holds for those users; missing ones are queued while
                        // device count plus queued inserts stays below the cap, and the first
                        // overflow stops the loop.
                        if (listTemplatesDeviceToUpdate.FirstOrDefault(x => (x.template == templateConverted.template && x.user_id == templateConverted.user_id)) == null)
                        {
                            if (listIDsDevice.Length + listTemplatesInsert.Count < deviceModelMax)
                            {
                                listTemplatesInsert.Add(templateConverted);
                            }
                            else
                            {
                                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". A quantidade de templates no device atingiu o limite de " + deviceModelMax + " templates.");
                                break;
                            }
                        }
                    }
                }

                foreach (var template in listTemplatesInsert)
                {
                    // Ids of all queued templates are cleared to 0 before sending, as for inserted
                    // cards.
                    template.id = 0;
                }

                // Loads every device template of this run's users and destroys those with no
                // database template of the same content and user.
                if (Config.DeleteUnbindedFromDevice && syncTemplateDevice)
                {
                    ObjectRequest<iDAccess.Templates, WhereCondicionalTemplate> listTemplatesToDelete = new ObjectRequest<iDAccess.Templates, WhereCondicionalTemplate>();
                    listTemplatesToDelete.limit = 0;
                    listTemplatesToDelete.where = new WhereCondicionalTemplate() { templates = new WhereTemplate() { user_id = new WhereFields() { In = listIDUsers.Split(',').Select(x => long.Parse(x)).Select(x => convertIds[x]).ToArray() } } };

                    var templatesDbLoadDelete = db.DAL.List<db.Templates>("idUser in (" + string.Join(",", listIDUsers) + ")  and templateDevice is not null and " + templateConvert + " <> ''");
                    var listObjDevice = dev.Command<ObjectResult>("load_objects", listTemplatesToDelete).templates;
                    var listTemplatesDbConverted = templatesDbLoadDelete.Select(x => x.ConvertDevice(convertIds)).ToList();

                    foreach (var template in listObjDevice)
                    {
                        if (listTemplatesDbConverted.FirstOrDefault(x => (x.template == template.template && x.user_id == template.user_id)) == null)
                        {
                            listTemplatesDestroy.Add(template);
                        }
                    }
                }

                Core.Tools.LogFile.Info("Device id=" + deviceDB.id + ", name=" + deviceDB.name + ". Sincronismo da tabela Template: Enviar : " + listTemplatesInsert.Count + " templates");
            }
            catch (Exception ex)
            {
                Core.Tools.LogFile.Error(ex);
                throw;
            }
        }
    }
}
