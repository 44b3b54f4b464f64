/*
 * Decides whether a user may pass a device into an area or a parking lot, and which devices must
 * hold that user. It does this by querying access rules that reach the user through groups, the
 * user type or direct assignment. CanAccess2 first rejects users that are expired, not yet active,
 * inactive or blocked by custom date fields. It then filters the matching rules by schedule,
 * credential, device restriction and escort settings, and delegates each rule's credit check to
 * AnalisarCredito2. The vehicle methods do the same for parkings. Lifecycle overrides keep
 * rulesList and credits in step with loads, binds and saves, and the sync methods push users to
 * devices according to Config.Mode.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Adds access decisions and device sync to the inherited user record. The two array properties
    /// below are filled and cleared by the load, bind, save and HasCustonRule hooks, and the sync
    /// and access methods read them afterwards.
    /// </summary>
    [Table()]
    public class Users : db.Users, db.IDAL, IConvertDevice<iDAccess.Users>, db.IDALSync
    {
        /// <summary>
        /// Starts as an empty array, so SaveComplete saves nothing for a new object; SaveComplete
        /// still guards against null because the property can be assigned null.
        /// </summary>
        public CreditTypeUsers[] credits { get; set; } = new CreditTypeUsers[0];

        /// <summary>
        /// EmitDefaultValue=false leaves a null rulesList out of DataContract serialization.
        /// SyncRules returns an empty string when it is null, and SaveComplete replaces it with an
        /// empty array.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public UserAccessRules[] rulesList { get; set; }

        /// <summary>
        /// Verifica se regra é escolta
        /// </summary>
        public int? IsEscort(long idAccessRule)
        {
            //1. Procura se tem na regra de acesso como grupo.
            var lst_par = DAL.List<GroupAccessRules>("SELECT gar.* FROM GroupAccessRules as gar inner join UserGroups as ug on gar.idGroup = ug.idGroup WHERE gar.idAccessRule = " + idAccessRule + " AND ug.idUser = " + this.id);

            // The group path is checked first. When any group links the user to the rule, the
            // first group row's isEscort is returned and the direct user assignment is never
            // consulted, even if it holds a different value.
            if (lst_par.Count == 0 || lst_par == null)
            {
                //2. Procura se tem na regra de acesso como usuário.
                var lst_usr = DAL.List<UserAccessRules>("SELECT uar.* FROM UserAccessRules as uar inner join Users as us on uar.idUser = us.id where uar.idAccessRule = " + idAccessRule + " AND uar.idUser = " + this.id);

                // The result is null only when neither a group nor a direct assignment links this
                // user to the rule. This lets a caller tell "not linked" apart from a linked
                // rule's own isEscort value.
                if (lst_usr.Count != 0)
                    return lst_usr[0].isEscort;
                else
                    return null;
            }
            else
                return lst_par[0].isEscort;
        }

        /// <summary>
        /// Returns true as soon as one bound rule's idAccessRule is in deviceRules. Empty dataRows
        /// give false with an empty rulesList.
        /// </summary>
        public override bool HasCustonRule(List<long> deviceRules, DataRow[] dataRows)
        {
            // This overwrites rulesList as a side effect, so a later SyncRules or SyncItem on this
            // object uses these rows rather than the ones loaded from the database.
            rulesList = DAL.List<UserAccessRules>(dataRows).ToArray();
            foreach (UserAccessRules rule in rulesList)
            {
                if (deviceRules.Contains(rule.idAccessRule))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the list of device ids that must receive this user. It collects devices on relays
        /// leading into the areas of the user's group, direct and type rules, then adds every
        /// device of model 7 or 8 and removes duplicates.
        /// </summary>
        public override List<long> UserInDevices(long idUser)
        {
            // This filter is appended after the joins of the group and user queries. In those
            // queries idUser comes from usergroups or useraccessrules respectively.
            string condition = $"WHERE idUser={idUser}";
            // Only the two force-block modes exclude users here, with @value1 bound to
            // DateTime.Now. Online mode drops inactive users and users whose dateLimit has passed.
            // Contingency mode also drops users with contingency=0 or idType 1. In any other mode
            // no user is excluded.
            if (Config.Mode == Device.OnlineMode.OnlineForceBlockLocalHost)
                condition += $" AND NOT idUser IN (SELECT id FROM Users WHERE inativo=1 OR dateLimit<@value1)";
            else if (Config.Mode == Device.OnlineMode.ContingencyForceBlockLocalHost)
                condition += $" AND NOT idUser IN (SELECT id FROM Users WHERE contingency=0 OR inativo=1 OR idType=1 OR dateLimit<@value1)";

            var ids = new List<long>();

            // Regras de acesso por grupo
            foreach (DataRow row in DAL.Select($@"SELECT DISTINCT idDevice, g.idAccessRule
FROM groupaccessrules g
INNER JOIN areaaccessrules a ON a.idAccessRule = g.idAccessRule
INNER JOIN usergroups ug ON ug.idGroup = g.idGroup
INNER JOIN devicerelays r ON a.idArea = r.idAreaTo {condition}
", DateTime.Now).Rows)
            {
                var idDevice = Util.GetLong(row["idDevice"]);
                var idAccessRule = Util.GetLong(row["idAccessRule"]);


                // A rule listed in DeviceAccessRules replaces the relay's device with its own
                // device list. Example: relay device 5 and rule 9 restricted to devices 3 and 4
                // add 3 and 4, not 5.
                List<long> idDevices = DAL.ToList<long>("SELECT idDevice from DeviceAccessRules where idAccessRule = " + row["idAccessRule"]);


                if (idDevices.Count == 0) // Essa regra não pertence a nenhum tipo de device e não será sincronizado em nenhum dispositivo
                {
                    // The relay's own device is used when the rule names no devices.
                    ids.Add(idDevice);
                }
                else
                {
                    ids.AddRange(idDevices);
                }
            }

            // Regras de acesso por usuário
            foreach (DataRow row in DAL.Select($@"SELECT DISTINCT idDevice, u.idAccessRule
FROM useraccessrules u
INNER JOIN areaaccessrules a ON a.idAccessRule = u.idAccessRule
INNER JOIN devicerelays r ON a.idArea=r.idAreaTo {condition}
", DateTime.Now).Rows)
            {
                var idDevice = Util.GetLong(row["idDevice"]);
                var idAccessRule = Util.GetLong(row["idAccessRule"]);

                // Same device substitution as in the group loop: the rule's device list, when
                // present, takes the place of the relay device.
                List<long> idDevices = DAL.ToList<long>("SELECT idDevice from DeviceAccessRules where idAccessRule = " + row["idAccessRule"]);


                if (idDevices.Count == 0) // Essa regra não pertence a nenhum tipo de device e não será sincronizado em nenhum dispositivo
                {
                    ids.Add(idDevice);
                }
                else
                {
                    ids.AddRange(idDevices);
                }
            }

            // Regras de acesso por tipo
            condition = $"WHERE id={idUser} AND idType=1";
            // The condition is replaced rather than extended, so type rules only apply when the
            // user has idType 1. Only online mode adds the active and date check; contingency mode
            // applies no extra filter to this branch.
            if (Config.Mode == Device.OnlineMode.OnlineForceBlockLocalHost)
                condition += $" AND (inativo=0 AND dateLimit>@value1)";

            // The subquery yields the user's idType only when the user passes the condition. A
            // user with idType 0 therefore gets no rows from this query.
            foreach (DataRow row in DAL.Select($@"SELECT DISTINCT idDevice, t.idAccessRule
FROM typeaccessrules t
INNER JOIN areaaccessrules a ON a.idAccessRule = t.idAccessRule
INNER JOIN devicerelays r ON a.idArea=r.idAreaTo
WHERE idType IN (SELECT idType FROM Users {condition})
", DateTime.Now).Rows)
            {
                var idDevice = Util.GetLong(row["idDevice"]);
                var idAccessRule = Util.GetLong(row["idAccessRule"]);

                // Same substitution of the relay device by the rule's device list as in the two
                // loops above.
                List<long> idDevices = DAL.ToList<long>("SELECT idDevice from DeviceAccessRules where idAccessRule = " + row["idAccessRule"]);


                if (idDevices.Count == 0) // Essa regra não pertence a nenhum tipo de device e não será sincronizado em nenhum dispositivo
                {
                    ids.Add(idDevice);
                }
                else
                {
                    ids.AddRange(idDevices);
                }
            }

            // Devices Facial
            long[] facial = DAL.ToArray<long>("SELECT DISTINCT id FROM Devices WHERE model IN(7,8)");
            // These devices are added regardless of rules or mode, so every user is sent to them.
            ids.AddRange(facial);

            // Overlapping paths, for example the same rule reached through a group and directly,
            // would otherwise list a device more than once.
            ids = ids.Distinct().ToList();
            return ids;
        }

        /// <summary>
        /// Checks credits for one rule during CanAccess2. retorno stays null when access may go on:
        /// credit control is off, the rule has no credit type, or balance and daily limit allow it.
        /// retorno is set to false, with info translated, when access must be denied. The times
        /// stored in log are readings of the caller's shared stopwatch, so they are cumulative and
        /// not durations of these queries.
        /// </summary>
        private void AnalisarCredito2(AccessRules accessRule, Users user, ref string info, ref StringBuilder sbAccessInfo, ref long nRegra, ref List<long> idCreditTypeRefList, out bool? retorno, Stopwatch sw, Logs log)   
        {
            log.creditLogsTime = 0;
            log.creditBalanceTime = 0;
            retorno = null;
            // With credit control off, neither nRegra nor the credit list changes, and CanAccess2
            // keeps the nRegra chosen in its device loop.
            if (Config.CreditControl)
            {
                var id_cts_list = DAL.ToList<long>("SELECT idCreditType from CreditTypeAccessRules where idAccessRule = " + accessRule.id);

                if (id_cts_list.Count == 0)
                {
                    // A rule without credit types is accepted as it stands and becomes the current
                    // nRegra.
                    nRegra = accessRule.id.Value;
                    sbAccessInfo.Append("Regra sem controle de crédito|");
                    return;
                }
                else
                {
                    // Only the first credit type linked to the rule is checked, even when the rule
                    // has several.
                    var id_ct = id_cts_list[0];

                    // The credit type is recorded before the balance is read, so the caller's list
                    // also contains it when access is denied for lack of credits.
                    idCreditTypeRefList.Add(id_ct); // Referência para gravar no log

                    var balance = DAL.ExecuteScalar("SELECT balance from CreditTypeUsers where idUser = " + user.id + " and idCreditType = " + id_ct);
                    log.creditBalanceTime = (int)sw.ElapsedMilliseconds;

                    // A null result means the user has no CreditTypeUsers row for this credit
                    // type. A zero balance is treated the same way.
                    if (balance == null)
                    {
                        info = Core.Resources.Localization.Translate("NoCredits");
                        sbAccessInfo.Append("Sem créditos|");
                        retorno = false;
                        return;
                    }
                    else if (Util.GetInt(balance) == 0)
                    {
                        info = Core.Resources.Localization.Translate("NoCredits");
                        sbAccessInfo.Append("Sem créditos|");
                        retorno = false;
                        return;
                    }

                    var ct = DAL.Load<CreditTypes>(id_ct);
                    // The default is SQLite syntax. The MySQL and SQL Server checks that follow
                    // overwrite it, and the SQL Server check comes last.
                    var condition = $" AND date(time) = date('now', 'localtime')";
                    if (DAL.IsMySql)
                        condition = $" AND date(time) = CURDATE()";

                    if(DAL.IsMsSql)
                        condition = $" AND CONVERT(VARCHAR(10), time, 120) = CAST(GETDATE() AS DATE)";

                    // Counts today's logs with event 7 for this user and credit type, and compares
                    // the count with maxQtyDaily. Example: with maxQtyDaily 3, three such logs
                    // today deny access and two allow it.
                    var all_logs_count_today = Util.GetInt(DAL.ExecuteScalar("SELECT count(1) from logs where idUser = " + user.id + " and idCreditType = " + id_ct + " and event = 7 " + condition));
                    log.creditLogsTime = (int)sw.ElapsedMilliseconds;

                    if (all_logs_count_today >= ct.maxQtyDaily)
                    {
                        info = Core.Resources.Localization.Translate("LimiteDiarioDeCreditosAtingido");
                        sbAccessInfo.Append("Limite diário de créditos atingidos|");
                        retorno = false;
                        return;
                    }

                    // No credit is deducted here. The rule becomes nRegra and retorno stays null,
                    // so CanAccess2 goes on to the next rule.
                    nRegra = accessRule.id.Value;
                    sbAccessInfo.Append("Regra com controle de créditos. Créditos disponíveis para abater|");
                    return;
                }
            }
        }

        /// <summary>
        /// Walks the rules in list order and stops at the first rule that has no credit type or has
        /// enough credit, setting nRegra to it. It returns false at the first rule whose credit
        /// check fails, without trying later rules. The flag comes from ConfigNamesValues, and both
        /// times are measured with local stopwatches, so they are real durations.
        /// </summary>
        private void AnalisarCredito(List<long> idAccessRulesList, long idUser, ref string info, ref long nRegra, ref long idCreditType, out int creditLogsTime, out int creditBalanceTime, out bool? retorno)
        {
            creditLogsTime = 0;
            creditBalanceTime = 0;
            retorno = null;

            if (ConfigNamesValues.Get<bool>(NameValues.CreditControl))
            {
                foreach (var id_ar in idAccessRulesList)
                {
                    var id_cts_list = DAL.ToList<long>("SELECT idCreditType from CreditTypeAccessRules where idAccessRule = " + id_ar);

                    if (id_cts_list.Count == 0)
                    {
                        nRegra = id_ar;
                        break;
                    }
                    else
                    {
                        // idCreditType is updated before the balance is checked, so the caller
                        // sees it even when access is denied.
                        idCreditType = id_cts_list[0];

                        var sw = Stopwatch.StartNew();
                        var balance = DAL.ExecuteScalar("SELECT balance from CreditTypeUsers where idUser = " + idUser + " and idCreditType = " + idCreditType);
                        sw.Stop();
                        creditBalanceTime = (int)sw.ElapsedMilliseconds;

                        if (balance == null)
                        {
                            info = Core.Resources.Localization.Translate("NoCredits");
                            retorno = false;
                            return;
                        }
                        else if (Util.GetInt(balance) == 0)
                        {
                            info = Core.Resources.Localization.Translate("NoCredits");
                            retorno = false;
                            return;
                        }

                        var ct = DAL.Load<CreditTypes>(idCreditType);
                        var condition = $" AND date(time) = date('now', 'localtime')";
                        if (DAL.IsMySql)
                            condition = $" AND date(time) = CURDATE()";

                        if (DAL.IsMsSql)
                            condition = $" AND CONVERT(VARCHAR(10), time, 120) = CAST(GETDATE() AS DATE)";

                        sw = Stopwatch.StartNew();
                        var all_logs_count_today = Util.GetInt(DAL.ExecuteScalar("SELECT count(1) from logs where idUser = " + idUser + " and idCreditType = " + idCreditType + " and event = 7 " + condition));
                        sw.Stop();
                        creditLogsTime = (int)sw.ElapsedMilliseconds;

                        if (all_logs_count_today >= ct.maxQtyDaily)
                        {
                            info = Core.Resources.Localization.Translate("LimiteDiarioDeCreditosAtingido");
                            retorno = false;
                            return;
                        }

                        // Unlike AnalisarCredito2, the first passing rule ends the search.
                        nRegra = id_ar;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides entry to areaTo through deviceID at the current time. The validity checks run in
        /// order and return false on the first failure, each setting info and writing a log line.
        /// Rules are then collected and filtered, and the per-rule settings are accumulated into
        /// the out parameters. nRegra ends as the last accepted rule, or 0 for escort. sbAccessInfo
        /// receives a pipe-separated trace of each step.
        /// </summary>
        public bool CanAccess2(
            long deviceID, 
            long areaTo,
            bool isBiometryStatusOK,
            bool isCardValid,
            bool isPasswordValid,
            ref long nRegra, 
            ref string info, 
            ref StringBuilder sbAccessInfo, 
            out List<long> idCreditTypeList, 
            out int manualAuthorizationOption, 
            out List<double> randomInspectPercentList, 
            out int reEntryLockEnabled, 
            out int reEntryLockPeriod, 
            out int escortEnabled, 
            out int escortPeriod, 
            out int isEscort,
            Stopwatch sw,
            Logs log,
            bool isEntry,
            bool isCatraca)
        {
            // The log timings and out values are reset first, so an early return never leaves
            // values from a previous call.
            log.selectGroupAccessRulesTime = 0;
            log.selectTypeAccessRulesTime = 0;
            log.selectUserAccessRulesTime = 0;
            log.creditAnalysisTime = 0;
            log.creditLogsTime = 0;
            log.creditBalanceTime = 0;
            manualAuthorizationOption = 0;
            idCreditTypeList = new List<long>();
            randomInspectPercentList = new List<double>();
            reEntryLockEnabled = 0;
            reEntryLockPeriod = 0;
            escortEnabled = 0;
            escortPeriod = 0;
            isEscort = 0;

            var user = this;

            // Dados gerais para visitantes e funcionários
            if (user.idType == 1)
            {
                // The left joins give one row per group membership, and only the first row
                // returned is read. With several groups, that row's group name and maxTimeInside
                // decide the outcome.
                var userInfo = DAL.Select("SELECT u.id, u.timeOfRegistration, ug.idUser, g.name AS groupName, g.maxTimeInside FROM users u LEFT JOIN usergroups ug ON u.id = ug.idUser LEFT JOIN groups g ON ug.idGroup = g.id WHERE u.idType = 1 AND u.deleted = 0 AND u.id = " + this.id).Rows[0];

                // Se possui limite de horas para usar o crachá
                if (userInfo["maxTimeInside"] != null && Util.GetInt(userInfo["maxTimeInside"], 0) > 0)
                {
                    // Pega data de validade calculada
                    var expiresDate = !string.IsNullOrEmpty(userInfo["timeOfRegistration"].ToString()) ? Convert.ToDateTime(userInfo["timeOfRegistration"]).AddSeconds(Util.GetDouble(userInfo["maxTimeInside"], 0)) : DateTime.MaxValue;

                    // Se estiver expirado não libera
                    if (expiresDate < DateTime.Now)
                    {
                        info = Core.Resources.Localization.TranslateArgs("AlreadyExpired", Util.GetString(userInfo["groupName"]), expiresDate.ToString("d", new CultureInfo(Config.Language)));
                        Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                        // Removes the expired user from the identification component when one
                        // exists; the null-conditional call does nothing otherwise. Expiry
                        // example: registration at 08:00 with maxTimeInside 3600 expires at 09:00,
                        // and an empty registration time never expires.
                        Core.Innovatrics.cidIdentification?.RemoveUser(Util.GetLong(userInfo["id"], 0));
                        return false;
                    }
                }
            }



            // The comparison includes the time of day, so a limit stored at midnight already fails
            // during that whole day.
            if (user.dateLimit.HasValue && user.dateLimit < DateTime.Now)
            {
                info = Core.Resources.Localization.TranslateArgs("AlreadyExpired", Core.Resources.Localization.Translate("DateTime"), user.dateLimit.Value.ToString("d", new CultureInfo(Config.Language)));

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }
            if (user.dateStartLimit.HasValue && user.dateStartLimit > DateTime.Now)
            {
                info = Core.Resources.Localization.TranslateArgs("NotYetActivated", Core.Resources.Localization.Translate("DateTime"), user.dateStartLimit.Value.ToString("d", new CultureInfo(Config.Language)));

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }
            if (user.inativo)
            {
                info = Core.Resources.Localization.Translate("Inactive");

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }

            
            // The custom date fields are checked last among the validity tests; that method fills
            // info itself.
            if (!CanAccessWithCustomDateFields(ref info))
            {
                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }


            // Restricts rules to this area and to schedules that are active now. In the query
            // below, the group branch ignores visitor group links. The group and user branches
            // skip rules marked as escort on the link when escort is enabled on the rule, while
            // the type branch has no escort filter. DISTINCT removes ids reached through several
            // branches.
            var condition = " AND aar.idArea=" + areaTo + " AND " + Scheduls.WhereNow;

            // Regras de acesso do usuário por grupo, tipo e usuário na área
            var ids = DAL.ToList<long>($@"
select distinct e.idAccessRule from (
-- regra de acesso por grupos
select gar.idAccessRule from GroupAccessRules gar
inner join AccessRules ar on ar.id = gar.idaccessrule
inner join AreaAccessRules aar on aar.idAccessRule = gar.idAccessRule
inner join SchedulAccessRules sar on sar.idAccessRule = gar.idAccessRule
inner join Scheduls h on h.id = sar.idSchedul
inner join UserGroups ug on ug.idGroup = gar.idGroup and (ug.isVisitor = 0 or ug.isVisitor is null) 
where ug.idUser = {user.id}{condition} and (gar.isEscort = 0 or gar.isEscort is null or ar.escortenabled = 0 or ar.escortenabled is null)

union all

-- regra de acesso por tipo
select tar.idAccessRule from TypeAccessRules tar
inner join AreaAccessRules aar on aar.idAccessRule = tar.idAccessRule
inner join SchedulAccessRules sar on sar.idAccessRule = tar.idAccessRule
inner join Scheduls h on h.id = sar.idSchedul
where tar.idType = {user.idType}{condition}

union all

-- regra de acesso por usuario
select uar.idAccessRule from UserAccessRules uar
inner join AccessRules ar on ar.id = uar.idaccessrule
inner join AreaAccessRules aar on aar.idAccessRule = uar.idAccessRule
inner join SchedulAccessRules sar on sar.idAccessRule = uar.idAccessRule
inner join Scheduls h on h.id = sar.idSchedul
where uar.idUser = {user.id}{condition} and (uar.isEscort = 0 or uar.isEscort is null or ar.escortenabled = 0 or ar.escortenabled is null)
) e
");
            // This is a shared stopwatch reading taken after the single combined query, so it
            // covers all three rule paths together.
            log.selectGroupAccessRulesTime = (int)sw.ElapsedMilliseconds;

            if (ids.Count > 0)
            {
                sbAccessInfo.Append("Regras deste usuário neste horário|").Append(string.Join(",", ids)).Append("|");
                var idsWithoutDevice = new List<long>();
                // All rule rows are loaded in one query and then looked up in memory for each id.
                var lstAllAr = DAL.List<AccessRules>("id in (" + string.Join(",", ids) + ")");
                var idsDentroDaRegra = new List<long>();

                foreach (long idAccessRule in ids)
                {
                    AccessRules ar = lstAllAr.First(x => x.id == idAccessRule);

                    // A rule is skipped when it disables the credential that was validated.
                    // Several credentials can be valid at once, and any one disabled on the rule
                    // skips it.
                    if (isBiometryStatusOK && ar.IsBiometryDisabled == true) //Irá autorizar por biometria a regra deve estar habilitada
                    {
                        sbAccessInfo.Append("Regra|").Append(idAccessRule).Append("|acesso por biometria desabilitado|");
                        continue;
                    }
                    if (isCardValid && ar.IsCardDisabled == true) //Irá autorizar por cartão a regra deve estar habilitada
                    {
                        sbAccessInfo.Append("Regra|").Append(idAccessRule).Append("|acesso por cartão desabilitado|");
                        continue;
                    }
                    if (isPasswordValid && ar.IsPasswordDisabled == true) //Irá autorizar por senha a regra deve estar habilitada
                    {
                        sbAccessInfo.Append("Regra|").Append(idAccessRule).Append("|acesso por senha desabilitado|");
                        continue;
                    }

                    List<long> idDevices = DAL.ToList<long>("SELECT idDevice from DeviceAccessRules where idAccessRule = " + idAccessRule);


                    // A rule with no device list applies on every device. Each accepted rule
                    // overwrites nRegra, so the last one in ids order remains unless the credit
                    // checks change it.
                    if (idDevices.Count == 0)
                    {
                        sbAccessInfo.Append("Regra|").Append(idAccessRule).Append("|sem restrição de equipamento|");
                        idsWithoutDevice.Add(idAccessRule);

                        nRegra = idAccessRule;
                        idsDentroDaRegra.Add(idAccessRule);
                    }
                    else
                    {
                        sbAccessInfo.Append("Regra|").Append(idAccessRule).Append("|com restrição de equipamento|");
                        if (idDevices.Contains(deviceID))
                        {
                            sbAccessInfo.Append("Equipamento dentro da regra|");
                            // idsWithoutDevice holds every accepted rule: rules without a device
                            // list and restricted rules that include this device.
                            idsWithoutDevice.Add(idAccessRule);

                            nRegra = idAccessRule;
                            idsDentroDaRegra.Add(idAccessRule);
                        }
                        else
                        {
                            sbAccessInfo.Append("Equipamento fora da regra|");
                        }

                        sbAccessInfo.Append(deviceID).Append("|");
                    }
                }

                if (idsWithoutDevice.Count > 0)
                {
                    string idsIn = string.Join(",", idsWithoutDevice);
                    var lstIdAr = DAL.List<AccessRules>("id in (" + idsIn +")");

                    // Escort is enabled only when every accepted rule has a non-null, non-zero
                    // EscortEnabled. Example: rules with 1 and 0 give 0.
                    bool isEscortEnabled = !lstIdAr.Any(x => x.EscortEnabled == null || x.EscortEnabled == 0);
                    if (isEscortEnabled)
                        escortEnabled = 1;
                    else
                        escortEnabled = 0;

                    // Max over a nullable selector ignores nulls. When all periods are null, the
                    // default of 5 is used.
                    int? escortPeriodAux = lstIdAr.Max(x => x.EscortPeriod);
                    if (escortPeriodAux == null)
                        escortPeriod = 5;
                    else
                        escortPeriod = escortPeriodAux.Value;

                    if (escortEnabled == 0)
                    {
                        // Only rules with escort disabled contribute settings and credit checks
                        // here. At least one such rule exists, because escortEnabled is 0.
                        foreach (var ar in lstIdAr.FindAll(x => x.EscortEnabled == null || x.EscortEnabled == 0))
                        {
                            sbAccessInfo.Append("Regra|").Append(ar.id).Append("|").Append(ar.name).Append("|Usuario|").Append(user.id).Append("|").Append(user.name).Append("|").Append(user.idType).Append("|");

                            //Recuperar dados dinâmico para manual authorization.
                            manualAuthorizationOption = manualAuthorizationOption + Util.GetInt(ar.ManualAuthorizationOption, 0);
                            
                            // The percentage is skipped only on a turnstile entry when the rule
                            // limits inspection to exits. Example: isCatraca true, isEntry true
                            // and RandomInspectOnExit true make the condition false. Any device
                            // that is not a turnstile always adds the percentage.
                            if (!isCatraca || (ar.RandomInspectOnExit != true || (isCatraca && !isEntry && ar.RandomInspectOnExit == true)))
                                randomInspectPercentList.Add(Util.GetDouble(ar.RandomInspectPercent, 0));
                            

                            // This is a sum across rules, while the period below keeps the largest
                            // value. Example: periods 30 and 60 give 60.
                            reEntryLockEnabled = reEntryLockEnabled + Util.GetInt(ar.ReEntryLockEnabled, 0);
                            
                            sbAccessInfo.Append("ReEntryLockEnabled|").Append(reEntryLockEnabled).Append("|");

                            var tmpReEntryLockPeriod = Util.GetInt(ar.ReEntryLockPeriod, 0);

                            if (tmpReEntryLockPeriod > reEntryLockPeriod)
                                reEntryLockPeriod = tmpReEntryLockPeriod;

                            sbAccessInfo.Append("ReEntryLockPeriod(s)|").Append(reEntryLockPeriod).Append("|");

                            sbAccessInfo.Append("Percentual de Revista|").Append(ar.RandomInspectPercent).Append("|");

                            bool? retorno;
                            // The first credit denial ends the method with false, and rules after
                            // it are not examined.
                            AnalisarCredito2(ar, user, ref info, ref sbAccessInfo, ref nRegra, ref idCreditTypeList, out retorno, sw, log);
                            log.creditAnalysisTime = (int)sw.ElapsedMilliseconds;

                            if (retorno != null)
                                return retorno.Value;
                        }
                    }
                    else
                    {
                        // É escolta. Registrar como autorizado, mas será cancelado pela central. Para o sistema legado em que escolta é verificado pelo equipamento, retorna isAuthorized = true
                        nRegra = 0;
                        // Escort returns true before any credit check, with nRegra set to 0.
                        Logger.AddLog("DEVID " + deviceID + " USER " + user.name + " escolta para área " + areaTo + ".");

                        return true;
                    }
                }

                if (nRegra > 0) //If nRegra > 0 é porque algum idsWithoutDevice foi a permissão correta, ou seja, descobrimos a regra e não foi escolta
                {
                    Logger.AddLog("DEVID " + deviceID + " USER " + user.name + " liberado para área " + areaTo + " por grupo pela regra " + nRegra);

                    sbAccessInfo.Append("Acesso autorizado|");
                    return true;
                }
            }
            else
            {
                sbAccessInfo.Append("Usuário sem regras neste horário|");
            }

            // Reached when no rule matches, when every rule is filtered out by credential or
            // device, or when nRegra is not positive. info gets a fixed message that replaces any
            // earlier one.
            Logger.AddLog("DEVID " + deviceID + " USER " + user.name + " NÃO AUTORIZADO");
            sbAccessInfo.Append("Não autorizado|");
            info = "Não autorizado";
            return false;
        }

        /// <summary>
        /// Vehicle version of the access check for a parking. The incoming nRegra is only used as a
        /// shortcut when the parking does not control vehicles in and out and the vehicle has no
        /// group. Otherwise nRegra is reset and recomputed from parking rules, and the first usable
        /// rule wins.
        /// </summary>
        public bool CanAccessByVehicle(
            long deviceID,
            long vehicleID,
            long parkingTo,
            ref long nRegra,
            ref string info,
            Stopwatch sw,
            Logs log)
        {
            log.selectGroupAccessRulesTime = 0;
            log.selectTypeAccessRulesTime = 0;
            log.selectUserAccessRulesTime = 0;

            var user = this;

            // The parking flags loaded here choose both the presence check below and the rule
            // query.
            var parking = DAL.Load<Parkings>(parkingTo);

            // Se controle ADE e veículo já está no estacionamento
            if (parking.isAde && DAL.Exist<VehicleLocation>($"SELECT vl.id FROM vehiclelocation vl WHERE vl.idParking = {parkingTo} AND vl.idVehicle = {vehicleID}"))
                return false;

            // These messages are plain text rather than translated keys, unlike in CanAccess2.
            if (user.dateLimit.HasValue && user.dateLimit < DateTime.Now)
            {
                info = "expirado em " + user.dateLimit.Value.ToString("d", new CultureInfo(Config.Language));

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }
            if (user.dateStartLimit.HasValue && user.dateStartLimit > DateTime.Now)
            {
                info = "ainda não ativado em " + user.dateStartLimit.Value.ToString("d", new CultureInfo(Config.Language));

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }
            if (user.inativo)
            {
                info = "inativo";

                Logger.AddLog($"DEVID {deviceID} USER {user.name} - {info.ToUpper()}");
                return false;
            }

            var vehicle = DAL.Load<Vehicles>(vehicleID);

            var ids = new List<long>();

            // With in/out control, rules come from parking spots: spots assigned to the user,
            // group spots for idType 0 users through non-visitor links, and group spots for idType
            // 1 users through visitor links when allowParkingSpotCompany is set. @value1 is the
            // user id and @value2 is the parking id.
            if (parking.controlInOutVehicles)
            {
                var condition1 = $@"select distinct e.idAccessRule from (
                    select distinct par.idAccessRule
                    from ParkingAccessRules par
                    inner join ParkingSpots ps on ps.idParking = par.idParking
                    where ps.idUser = @value1 and par.idParking = @value2

                    union all

                    select distinct par.idAccessRule
                    from ParkingAccessRules par
                    inner join ParkingSpots ps on ps.idParking = par.idParking and ps.idUser is null
                    inner join UserGroups ug on ug.idGroup = ps.idGroup and ug.isVisitor = 0
                    inner join Users u on u.id = ug.idUser and u.idType = 0
                    where u.id = @value1 and par.idParking = @value2

                    union all

                    select distinct par.idAccessRule
                    from ParkingAccessRules par
                    inner join ParkingSpots ps on ps.idParking = par.idParking and ps.idUser is null
                    inner join UserGroups ug on ug.idGroup = ps.idGroup and ug.isVisitor = 1
                    inner join Users u on u.id = ug.idUser and u.idType = 1 and u.allowParkingSpotCompany = 1
                    where u.id = @value1 and par.idParking = @value2
                    ) e";

                ids.AddRange(DAL.ToList<long>(condition1, user.id, parking.id));
            }
            else
            {
                // The group check needs a vehicle with a group, but the query itself matches the
                // user's groups, not vehicle.idGroup.
                if (vehicle != null && vehicle.idGroup != null)
                {
                    var condition2 = $@"select distinct e.idAccessRule from (
                    select distinct par.idAccessRule
                    from ParkingAccessRules par
                    inner join GroupAccessRules gar on gar.idAccessRule = par.idAccessRule
                    inner join UserGroups ug on ug.idGroup = gar.idGroup
                    inner join Users u on u.id = ug.idUser and (u.idType = 0 or (u.idType = 1 and u.allowParkingSpotCompany = 1))
                    where u.id = @value1 and par.idParking = @value2
                    ) e";

                    ids.AddRange(DAL.ToList<long>(condition2, user.id, parking.id));
                }
                else
                {
                    if (nRegra > 0)
                        return true; // Se tem pelo equipamento, vale
                }
            }

            // Cumulative reading of the caller's stopwatch, taken after the rule query.
            log.selectGroupAccessRulesTime = (int)sw.ElapsedMilliseconds;

            // The search starts from 0, so a value passed in by the caller cannot leak into the
            // result.
            nRegra = 0;
            foreach (var idAr in ids)
            {
                List<long> idDevices = DAL.ToList<long>("select idDevice from DeviceAccessRules where idAccessRule = " + idAr);

                if (idDevices.Count == 0)
                {
                    nRegra = idAr;
                    break;
                }
                else
                {
                    if (idDevices.Contains(deviceID))
                    {
                        nRegra = idAr;
                        break;
                    }
                }
            }

            if (nRegra > 0)
            {
                Logger.AddLog("DEVID " + deviceID + " USER " + user.name + " liberado para estacionamento " + parkingTo + " por grupo pela regra " + nRegra);
                return true;
            }
            else
                Logger.AddLog("DEVID " + deviceID + " USER " + user.name + " NÃO AUTORIZADO");

            // info is set only on denial. On success it keeps whatever the caller passed.
            info = "Veículo não autorizado";
            return false;
        }

        /// <summary>
        /// Only parkings with isAds require the vehicle to be inside; every other parking allows
        /// leaving without touching info.
        /// </summary>
        public bool CanLeaveByVehicle(long deviceID, long vehicleID, long parkingTo, ref string info)
        {
            var parking = DAL.Load<Parkings>(parkingTo);

            // Se veiculo está no estacionamento é liberado
            if (parking.isAds)
            {
                bool isInLocation = DAL.Exist<VehicleLocation>($"SELECT vl.id FROM vehiclelocation vl WHERE vl.idParking = {parkingTo} AND vl.idVehicle = {vehicleID}");
                if (isInLocation)
                {
                    info = "Veículo liberado para saída.";
                    return isInLocation;
                }
                else
                {
                    info = "Veículo não estava no estacionamento.";
                    return isInLocation;
                }
            }
            else
                return true;

        }

        public override void CanDelete(long id, long idOperator)
        {
            base.CanDelete(id, idOperator);

            DAL.ExecuteNonQuery(@"DELETE FROM UserAccessRules WHERE idUser=@value1;
                                DELETE FROM parkingspots WHERE idUser=@value1;
                                DELETE FROM UserIdentificationRules WHERE idUser=@value1;
                                DELETE FROM CreditTypeUsers WHERE idUser=@value1;
                                DELETE FROM Cards WHERE idVehicle IN (SELECT id FROM Vehicles WHERE idUser=@value1);
                                DELETE FROM Vehicles WHERE idUser=@value1;
                                DELETE FROM UserCredits WHERE idUser=@value1", id);
        }

        /// <summary>
        /// Clears rulesList, then saves each credit with the user id, the selected credit type, its
        /// balance and 0, before the base save runs. A null credits array saves nothing.
        /// </summary>
        public override void SaveComplete(bool isPathUpdate, long idOperator)
        {
            this.rulesList = new UserAccessRules[0];

            for (var i = 0; i < (credits?.Length ?? 0); i++)
            {
                CreditTypeUsers.SaveCtu(Util.GetLong(this.id), Util.GetLong(credits[i].selectedIdCreditType), credits[i].balance, 0, idOperator);
            }
            base.SaveComplete(isPathUpdate, idOperator);
        }

        /// <summary>
        /// Loads rules only after the base load, and only when the record has an id.
        /// </summary>
        public override void LoadComplete(int level = 0)
        {
            base.LoadComplete(level);
            if (id != null)
                rulesList = UserAccessRules.Get(id);
        }

        /// <summary>
        /// The row must belong to a DataSet that defines a "rules" relation; DataRow.GetChildRows
        /// throws when that relation does not exist.
        /// </summary>
        public override void BindComplete(DataRow row)
        {
            base.BindComplete(row);
            rulesList = DAL.List<UserAccessRules>(row.GetChildRows("rules")).ToArray();
        }

        /// <summary>
        /// Adds one User_Access_Rules entry to userRoles for each rule the device knows, and
        /// returns a trace. Example: rulesList 4 and 9 with deviceRules 9 adds one entry and
        /// returns " R 9".
        /// </summary>
        public override string SyncRules(List<User_Access_Rules> userRoles, List<long> deviceRules)
        {
            if (this.rulesList == null)
                return "";

            string log = " R";
            foreach (var item in rulesList)
            {
                if (deviceRules.Contains(item.idAccessRule))
                {
                    log += " " + item.idAccessRule;
                    userRoles.Add(new User_Access_Rules { user_id = this.id.Value, access_rule_id = item.idAccessRule });
                }
            }

            return log;
        }

        /// <summary>
        /// Users of vehicle type are linked to group 1000 on the device. Other users have rulesList
        /// converted and sent in batch, and the trace shows the count, or ERRO when dev.Try returns
        /// a non-null result.
        /// </summary>
        public override string SyncItem(Device dev)
        {
            string log = "";
            if (this.UserType == UserTypeID.Vehicle)
            {
                log += dev.Add(new User_Groups { user_id = id.Value, group_id = 1000 /*Visitante*/ }) > 0 ? " Visitante OK" : " Visitante ERRO";
            }
            else
            {
                int qtd = 0;
                log += " R " + (dev.Try(() => {
                    qtd = dev.ConvertAddRange(rulesList, addInBathComand: true /*usuários são adicionados em lote*/).Length;
                }) == null ? qtd.ToString() : "ERRO"); 
            }

            return log;
        }

        /// <summary>
        /// Returns the newest event-7 log for this user in idArea within the last reentryLockPeriod
        /// seconds, or null when there is none. Example: a period of 60 only considers logs newer
        /// than now minus 60 seconds.
        /// </summary>
        internal Logs GetLastLogForReentry(long idArea, int reentryLockPeriod)
        {
            var dt_expire = DateTime.Now;
            dt_expire = DateTime.Now.AddSeconds(-1 * reentryLockPeriod);
            return DAL.List<Logs>("idUser = " + this.id + " AND idArea = @value1 AND event = 7 AND time > @value2", "id DESC", 1, 0, idArea, dt_expire).FirstOrDefault();
        }

        /// <summary>
        /// Sets idArea and dataLastLog from the newest event-7 log in an area or parking. With no
        /// such log they stay at 0 and now. The window starts at midnight, or reaches back
        /// NumberOfHoursAllowedForAde hours when ResetAdeCount is on and that number is positive.
        /// </summary>
        public void LoadLastLogAndArea()
        {
            idArea = 0;
            dataLastLog = DateTime.Now;
            var dt_expire = DateTime.Now.Date;
            if (Config.ResetAdeCount && Config.NumberOfHoursAllowedForAde > 0)
                dt_expire = DateTime.Now.AddHours(-1 * Config.NumberOfHoursAllowedForAde);
            var log = DAL.List<Logs>("idUser = " + this.id + " AND (idArea > 0 OR idParking > 0) AND event = 7 AND time > @value1", "time DESC", 1, 0, dt_expire).FirstOrDefault();
            if (log != null)
            {
                idArea = log.idArea;
                dataLastLog = log.time;
            }
        }

        /// <summary>
        /// Returns false, with info set, at the first custom date field that blocks the user; it
        /// returns true when no field blocks.
        /// </summary>
        private bool CanAccessWithCustomDateFields(ref string info)
        {
            var select = @"SELECT cf.Label AS label, cfv.FieldText AS value, cf.TypeField AS type ";
            var join = @"FROM configfieldsvalues cfv "
                + "INNER JOIN configfields cf ON cf.id = cfv.IdConfigField "
                + "INNER JOIN users u on cfv.IdRecord = u.id ";
            // Only non-empty date-typed field values flagged expiresUser are checked, and only for
            // a user that is not deleted.
            var condition = "WHERE cf.TypeField LIKE '%date%' AND cf.expiresUser <> 0 AND cfv.FieldText != '' AND cfv.FieldText is not null AND u.deleted = 0 AND u.id = " + id;

            using (var dt = DAL.Select(select + join + condition))
            {
                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // validação para datas *_start && *_start <= now
                        if (Util.GetString(row["type"]).Contains("start") && Util.GetDate(row["value"], DateTime.MinValue) > DateTime.Now)
                        { 
                            // An unparseable start date falls back to MinValue, so it never
                            // blocks. The date in the message is formatted with the current
                            // culture, not Config.Language.
                            info = Core.Resources.Localization.TranslateArgs("NotYetActivated", Util.GetString(row["label"]), Util.GetDate(row["value"], DateTime.MinValue).ToString("d"));
                            return false;
                        }

                        // validação para datas *_end && *_end >= now
                        if (Util.GetString(row["type"]).Contains("end") && Util.GetDate(row["value"], DateTime.MaxValue) < DateTime.Now)
                        {
                            // An unparseable end date falls back to MaxValue and never expires the
                            // user.
                            info = Core.Resources.Localization.TranslateArgs("AlreadyExpired", Util.GetString(row["label"]), Util.GetDate(row["value"], DateTime.MinValue).ToString("d"));
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only for a positive id of type "users" or "visitor" that loads no record.
        /// Any other type gives false.
        /// </summary>
        public bool IsIdFree(string type, long id)
        {
            if (id <= 0)
                return false;

            if (type == "users" || type == "visitor")
                return DAL.Load<Users>(id) == null;
            else
                return false;
        }

        /// <summary>
        /// Contingency mode inserts the single user directly; every other mode flags the user for
        /// sync on all devices.
        /// </summary>
        public void SyncInsert(long id)
        {
            if (Config.Mode == Device.OnlineMode.ContingencyForceBlockLocalHost)
                NewSync.SyncOneUser.InsertUser(id);
            else
                NewSync.DeviceMessageAddUser.SetUserSyncAllDevices(id);
        }

        /// <summary>
        /// Outside contingency mode, an update triggers a full sync of all devices instead of a
        /// per-user update.
        /// </summary>
        public void SyncUpdate(long id)
        {
            if (Config.Mode == Device.OnlineMode.ContingencyForceBlockLocalHost)
                NewSync.SyncOneUser.UpdateUser(id);
            else
                NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }

        /// <summary>
        /// A delete always triggers a full sync of all devices, whatever the mode.
        /// </summary>
        public void SyncDelete(long id)
        {
            NewSync.DeviceMessageFullSync.SetFullSyncAllDevices();
        }
    }
}
