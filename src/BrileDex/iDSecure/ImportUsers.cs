/*
 * Synchronizes user records in two stages through the importUsers staging table. When Active
 * Directory sync is configured, GetUserFromActiveDirectory reads every directory user first. It
 * compares each one with the stored Users rows and queues new, changed, newly inactivated or
 * regrouped accounts as importUsers rows with integrated = 0. Execute then claims the pending rows
 * by setting integrated = 1 and matches each to an existing user by guid, then email, then cpf. It
 * saves the user and its group memberships and marks the row integrated = 2 with a history text,
 * or 3 with the error message. Both stages build in-memory lookups from the database once per run
 * and read them for every row, so a run sees the data as it stood when the lookups were built.
 */
using System.Collections.Concurrent;
using BrileDex.iDSecure.db;
using System;
using System.Data;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;
using Exception = System.Exception;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Linq;

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Stateless holder of the import routines; every member is static and all state lives in
    /// locals and database tables.
    /// </summary>
    public class ImportUsers
    {
        /// <summary>
        /// Takes an unused state argument, so it matches a timer or thread-pool callback signature.
        /// Any exception outside the per-row handling is logged and swallowed, so a failed run
        /// leaves pending rows for the next call.
        /// </summary>
        public static void Execute(object state)
        {
            try
            {
                // Pega usuarios do active directory (só chama com AD ativo: sem System.DirectoryServices.AccountManagement, como no Mono, o método nem compila)
                if (Config.ActiveDirectoryEnabled && !string.IsNullOrEmpty(Config.ActiveDirectoryDomain))
                    GetUserFromActiveDirectory();
           
                LogFile.ADLog("=====================================================");
                LogFile.ADLog("Usuários serão tratados agora na ImportUsers");
                // Pending rows are those with integrated 0 or null; when none exist, the lookup
                // building and the row loop are skipped entirely.
                int totalImportUsers = DAL.Count<ImportUsers>("integrated = 0 or integrated is null");
                LogFile.ADLog("Usuários a serem atualizados ou adicionados: " + totalImportUsers);
                if (totalImportUsers > 0)
                {
                    #region Novas variaveis de controle para a rotina de usuarios atualizados do activedirectory
             
                    // In AD mode only the columns mapped in ADFields are copied to users, so
                    // staged values for unmapped columns are ignored. Without AD, every column in
                    // the fields list is copied.
                    bool hadImportUsers =
                    BrileDex.iDSecure.Tools.Config.ActiveDirectoryEnabled &&
                    !string.IsNullOrEmpty(BrileDex.iDSecure.Tools.Config.ActiveDirectoryDomain);

                    var adFields = ADFields.GetADFields();

                    // Each name is both a column of importUsers and a property of Users, read and
                    // written by reflection below, so a name here must match both exactly.
                    var fields = new string[]
                    {
                        "name", "registration", "pis", "cpf", "rg", "phone", "email", "emailAcesso", "contingency",
                        "endereco", "bairro", "cidade", "cep", "cargo", "admissao", "telefone", "ramal", "pai",
                        "mae", "nascimento", "sexo", "estadoCivil", "nacionalidade", "naturalidade", "dateLimit",
                        "blackList", "dateStartLimit"
                    };

                    //Pega usuários da banco de dados
                    var dbUsers = DAL.List<Users>("deleted = 0");
                    ConcurrentDictionary<string, Users> guidUsers = new ConcurrentDictionary<string, Users>();
                    ConcurrentDictionary<string, Users> emailUsers = new ConcurrentDictionary<string, Users>();
                    ConcurrentDictionary<string, Users> cpfUsers = new ConcurrentDictionary<string, Users>();

                    // Each stored user is indexed under one key only, in priority guid, then
                    // email, then cpf. A user with a guid is therefore never found by email or
                    // cpf, and a duplicate key keeps the first user seen and only logs the rest.
                    foreach (var user in dbUsers)
                    {
                        if (!string.IsNullOrEmpty(user.objectGuid))
                        {
                            if (!guidUsers.TryAdd(user.objectGuid, user))
                                LogFile.ADLog("Usuário " + user.name + " com guid duplicado! guid: " + user.objectGuid);
                        }
                        else if (!string.IsNullOrEmpty(user.email))
                        {
                            if (!emailUsers.TryAdd(user.email, user))
                                LogFile.ADLog("Usuário " + user.name + " com email duplicado! email: " + user.email);
                        }
                        else if (!string.IsNullOrEmpty(user.cpf))
                        {
                            if (!cpfUsers.TryAdd(user.cpf, user))
                                LogFile.ADLog("Usuário " + user.name + " com cpf duplicado! cpf: " + user.cpf);
                        }
                        else
                        {
                            LogFile.ADLog("Usuário " + user.name + " com dados insuficientes (sem guid/email/cpf), não será sincronizado");
                        }
                    }

                    // Group names are matched exactly against the names in a row's groups column;
                    // on a duplicate name the first group listed wins.
                    ConcurrentDictionary<string, Groups> nameGroups = new ConcurrentDictionary<string, Groups>();
                    foreach (Groups group in DAL.List<Groups>())
                        nameGroups.TryAdd(group.name, group);

                    // Memberships are keyed as "idGroup_idUser", for example group 3 and user 57
                    // give "3_57", so the membership check per group is a dictionary lookup
                    // instead of a query.
                    ConcurrentDictionary<string, UserGroups> userGroups = new ConcurrentDictionary<string, UserGroups>();
                    foreach (UserGroups group in DAL.List<UserGroups>())
                        userGroups.TryAdd(String.Format("{0}_{1}", group.idGroup, group.idUser), group);


                    // New users receive consecutive idDevice values above the current maximum,
                    // counted locally for the whole batch; with a maximum of 120, two new users
                    // get 121 and 122.
                    var idDevice = Util.GetLong(DAL.ExecuteScalar("SELECT MAX(idDevice) from users"), 0);

                    #endregion
                    #region Pega dados do banco e adiciona na tabela em memoria

                  
                    // Marking the batch as 1 before reading it claims exactly these rows. Rows
                    // inserted while this run is working stay at 0 for the next run, and rows left
                    // at 1 by an interrupted run are read again because the select takes every row
                    // at 1.
                    DAL.ExecuteNonQuery("update importUsers set integrated = 1, dtIntegration = @value1 where integrated = 0 or integrated is null",
                    DateTime.Now);


                    DataTable dtImportUsers = DAL.Select("select * from importUsers where integrated = 1");

                    LogFile.ADLog("Foram puxados: " + dtImportUsers.Rows.Count + " para o DataTable");
                    #endregion
                    #region Faz o Parse pela tabela em memória
                
                    // Each row is finished on its own. An exception inside the loop marks only
                    // that row as 3 and the loop moves on.
                    for (int i = 0; i < dtImportUsers.Rows.Count; i++)
                    {
                        DataRow item = dtImportUsers.Rows[i];

                        LogFile.ADLog("++++++++++++++++++++++++++++++++++++++++++++++++");

                        LogFile.ADLog("Tratando usuario: " + (i + 1) + "/" + dtImportUsers.Rows.Count + " Nome: " + item["name"]);

                        // The staging id is read before the try block so the catch can still
                        // record the failure against this row.
                        var id = Util.GetLong(item["id"].ToString(), 0);
                        try
                        {
                            var currentObjectGuid = item["objectGUID"].ToString();
                            var currentCpf = item["cpf"].ToString();
                            var currentEmail = item["email"].ToString();

                            // At least one identifier is required. A row with all three empty is
                            // recorded as failed with this message instead of creating an
                            // unmatchable user.
                            if (string.IsNullOrEmpty(currentObjectGuid) && 
                            string.IsNullOrEmpty(currentCpf) && 
                            string.IsNullOrEmpty(currentEmail))
                                throw new Exception("The fields 'objectGuid', 'cpf' or 'email' cannot be null, as they're required to identify an user.");

                            Users existingUser = null;

                            // An empty guid never matches because empty guids are never indexed.
                            // The email and cpf fallbacks only reach users stored without a guid,
                            // and without an email for the cpf case, because of how the lookups
                            // were filled.
                            if (guidUsers.TryGetValue(currentObjectGuid, out existingUser))
                                LogFile.ADLog($"Usuário {item["name"]} existente e sincronizado através do Guid");
                            else if (!string.IsNullOrEmpty(currentEmail) && emailUsers.TryGetValue(currentEmail, out existingUser))
                                LogFile.ADLog($"Usuário {item["name"]} existente e sincronizado através do e-mail: {currentEmail}");
                            else if (!string.IsNullOrEmpty(currentCpf) && cpfUsers.TryGetValue(currentCpf, out existingUser))
                                LogFile.ADLog($"Usuário {item["name"]} existente e sincronizado através do CPF: {currentCpf}");

                            Users usr;
                            string usrHistory;
                            if (existingUser != null)
                            {
                                var existingUserId = (long)existingUser.id;
                                // The user is reloaded from the database rather than taken from
                                // the lookup, so the fields set below apply to a fresh copy.
                                usr = DAL.Load<Users>(existingUserId, true, null, 0);
                                usrHistory = String.Format("Update idUser {0}. ", usr.id);
                            }
                            else
                            {
                                // New users start with idType 0 and no admin rights; every other
                                // property comes from the staged row.
                                usr = new Users {idType = 0,admin = false };
                                usrHistory = "Insert user. ";
                            }
                            usr.inativo = Util.GetBool(item["inativo"]);
                            // The guid is always copied from the row, even when empty, so a user
                            // matched by email or cpf becomes linked to its directory guid from
                            // now on.
                            usr.objectGuid = currentObjectGuid;
                            // New users inherit contingency from configuration, but the field loop
                            // below overwrites it when the contingency column is copied.
                            if (existingUser == null && Config.Contingency) {
                                usr.contingency = true;
                            }
                            foreach (var field in fields)
                            {
                                // Fields with no AD mapping are skipped in AD mode, which leaves
                                // the loaded user's current value or the new user's default in
                                // place.
                                if (hadImportUsers && adFields.Find(x => x.DBColumn == field) == null)
                                    continue;
                                // The switch converts by column. pis becomes a long, contingency
                                // and blackList become booleans and the four date columns become
                                // dates; everything else is written as its string form. A property
                                // name that does not exist makes GetProperty return null, the call
                                // throws, and the row is marked failed.
                                switch (field)
                                {
                                    case "pis":
                                        typeof(Users).GetProperty(field).SetValue(usr, Util.GetLong(item["pis"].ToString(), 0));
                                        break;
                                    case "contingency":
                                        typeof(Users).GetProperty(field).SetValue(usr, Util.GetBool(item["contingency"]));
                                        break;
                                    case "admissao":
                                        // An empty date cell leaves the existing value untouched
                                        // instead of writing a date; the current time is only the
                                        // fallback passed to the conversion.
                                        if (item["admissao"].ToString() != "")
                                            typeof(Users).GetProperty(field).SetValue(usr, Util.GetDate(item["admissao"], DateTime.Now));
                                        break;
                                    case "nascimento":
                                        if (item["nascimento"].ToString() != "")
                                            typeof(Users).GetProperty(field).SetValue(usr, Util.GetDate(item["nascimento"], DateTime.Now));
                                        break;
                                    case "dateLimit":
                                        if (item["dateLimit"].ToString() != "")
                                            typeof(Users).GetProperty(field).SetValue(usr, Util.GetDate(item["dateLimit"], DateTime.Now));
                                        break;
                                    case "dateStartLimit":
                                        if (item["dateStartLimit"].ToString() != "")
                                            typeof(Users).GetProperty(field).SetValue(usr, Util.GetDate(item["dateStartLimit"], DateTime.Now));
                                        break;
                                    case "blackList":
                                        // An empty blackList cell keeps the user's current flag
                                        // rather than clearing it.
                                        if (item["blackList"].ToString() != "")
                                            typeof(Users).GetProperty(field).SetValue(usr, Util.GetBool(item["blackList"]));
                                        break;
                                    default:
                                        // DBNull cells become empty strings here, so a null staged
                                        // value clears the text property.
                                        typeof(Users).GetProperty(field).SetValue(usr, item[field].ToString());
                                        break;
                                }
                            }
                            // Existing users keep their idDevice; only new ones take the next
                            // number from the batch counter.
                            usr.idDevice = (existingUser == null) ? ++idDevice : usr.idDevice;

                            long idUser = DAL.Save(usr);
                            // The id returned by Save is kept as idOld because memberships loaded
                            // before the run are keyed by that id, while new memberships must
                            // point at idUser.
                            long idOld = idUser;
                            if (existingUser != null && usr.idDevice.HasValue) // DAL.Save grava o usuário editado numa nova linha (a antiga fica deleted) e devolve o id antigo
                                idUser = Users.GetIdFromIdDevice(usr.idDevice.Value);
                            // The history accumulates everything done for this row and is stored
                            // in errDescription when the row succeeds.
                            usrHistory += String.Format("idUser {0}. user.objectGuid = {1} nome = {2} email = {3} cpf = {4} || ", usr.id, usr.objectGuid, usr.name, usr.email, usr.cpf);

                            var groups = item["groups"].ToString();
                            if (!string.IsNullOrEmpty(groups))
                            {
                                // Splitting on ';' yields an empty first entry for values such as
                                // ";Financeiro" written by the AD stage; empty names are skipped.
                                foreach (var group in groups.Split(';'))
                                {
                                    if (string.IsNullOrEmpty(group)) continue;
                                    Groups curGroup;
                                    if (nameGroups.TryGetValue(group, out curGroup))
                                    {
                                        long curIdGroup = (long) curGroup.id;

                                        // Membership is checked against the pre-run snapshot using
                                        // the old id, so groups the user already had are not
                                        // inserted again.
                                        if (!userGroups.ContainsKey(String.Format("{0}_{1}", curIdGroup, idOld)))
                                        {
                                            // The insert goes straight to the database and does
                                            // not update the in-memory userGroups lookup.
                                            DAL.ExecuteNonQuery(
                                            "insert into userGroups (idUser, idGroup) values (@value1, @value2)",
                                            idUser, curIdGroup);
                                            usrHistory += "Added to group [" + group + "].";
                                        }
                                    }
                                    else
                                        usrHistory += "The group [" + group + "] doesn't exist";
                                }
                            }

                            Users.SetTimeOfRegistrationToNow();

                            // Status 2 marks success, and the accumulated history replaces any
                            // earlier description.
                            DAL.ExecuteNonQuery("update importUsers set integrated = 2, dtIntegration = @value1, errDescription = @value2 where id = @value3",
                            DateTime.Now,
                            usrHistory,
                            id
                            );
                        }
                        catch (Exception ex)
                        {
                            // Status 3 marks failure. Only the exception message is kept, and the
                            // row is not retried because later runs pick up only 0 or null.
                            DAL.ExecuteNonQuery("update importUsers set integrated = 3, dtIntegration = @value1, errDescription = @value2 where id = @value3",
                            DateTime.Now,ex.Message,
                            id);
                        }
                    } 
                    // Finished rows, both successful and failed, are deleted once their
                    // integration time is more than ten days old, so recent results stay available
                    // for inspection.
                    DAL.ExecuteNonQuery("DELETE FROM importUsers where integrated in (2,3) and dtIntegration < @value1", 
                    DateTime.Now.AddDays(-10));
                    #endregion
                }

            }
            catch (Exception ex)
            {
                LogFile.ADLog(
                    "Erro ao executar a rotina de importação de usuários do AD: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Tests the ACCOUNTDISABLE bit of userAccountControl; 514 (512 | 2) gives true and 512
        /// gives false.
        /// </summary>
        private static bool IsAccountDisabled(int flags)
        {
            return Convert.ToBoolean(flags & 0x0002);
        }

        /// <summary>
        /// Trata/converte um objeto em um tipo específico a partir do seu valor
        /// </summary>
        private static object ReflectValueFromTypeCode(Type valType, object val)
        {
            // Null passes through unchanged, so a missing directory attribute ends up as a null
            // property value.
            if (val == null)
                return val;
            if (valType != null)
            {
                // Only exact type matches convert. A Nullable property type such as DateTime?
                // matches none of these branches, so its value is returned unchanged and left for
                // the caller's Convert.ChangeType.
                if (valType == typeof(Boolean))
                {
                    val = Util.GetBool(val);
                    return val;
                }

                if (valType == typeof(String))
                {
                    val = val.ToString();
                    return val;
                }

                if (valType == typeof(DateTime))
                {
                    val = Util.GetDate(val, DateTime.Now);
                    return val;
                }

                if (valType == typeof(long))
                {
                    val = Util.GetLong(val, 0);
                    return val;
                }
            }
            return val;
        }

        /// <summary>
        /// Does nothing unless AD sync is configured. All counters exist only for the progress
        /// lines logged after each decision.
        /// </summary>
        public static void GetUserFromActiveDirectory()
        {
            if (Config.ActiveDirectoryEnabled && !string.IsNullOrEmpty(Config.ActiveDirectoryDomain))
            {
                LogFile.ADLog("Iniciando tratamento de usuários do AD");

                var processed = 0;
                var added = 0;
                var disabled = 0;
                var disabledProcAge = 0;
                var disabledSysAge = 0;
                var updated = 0;
                var notUpdated = 0;
                var skipNoData = 0;

                try
                {
                    // Group 1 supplies the default group name queued for every directory user;
                    // loading it inside the try means a missing group aborts the whole AD stage
                    // through the outer catch.
                    var importGroup = DAL.Load<Groups>(1, false, null, -1);

                    using (var principalContext = new PrincipalContext(
                        ContextType.Domain, Config.ActiveDirectoryDomain,
                        Config.ActiveDirectoryUsername,
                         Config.ActiveDirectoryPassword))
                    {
                        using (var searcher = new PrincipalSearcher(new UserPrincipal(principalContext)))
                        {
                            // The count runs the directory search once on its own, and the loop
                            // below runs it again; the total is only used in log messages.
                            var totalUsers = searcher.FindAll().Count();
                            #region Novas variaveis de controle para a rotina de usuarios atualizados do activedirectory

                            //Pega usuários da banco de dados
                            var dbUsers = DAL.List<Users>("deleted = 0");
                            // Only users already linked by guid are indexed here. Unlike in
                            // Execute, users without a guid are matched by email counts instead.
                            ConcurrentDictionary<string, Users> guidUsers = new ConcurrentDictionary<string, Users>();
                

                            foreach (var user in dbUsers)
                            {
                                if (!string.IsNullOrEmpty(user.objectGuid))
                                {
                                    if (!guidUsers.TryAdd(user.objectGuid, user))
                                        LogFile.ADLog("Usuário " + user.name + " com guid duplicado! guid: " + user.objectGuid);
                                }
                            }

                            // Each distinct email maps to every stored user with that address, so
                            // the counts below can tell whether any of them is still active.
                            ConcurrentDictionary<string, List<Users>> emailUsers = new ConcurrentDictionary<string, List<Users>>(); //Usuários no bd por email para unicidade
                            foreach (var email in dbUsers.Where(x => !string.IsNullOrEmpty(x.email)).Select(x => x.email).Distinct())
                                emailUsers.TryAdd(email, dbUsers.Where(x => string.Equals(x.email, email)).ToList());

                            ConcurrentDictionary<string, UserGroups> userGroups = new ConcurrentDictionary<string, UserGroups>(); //Grupos dos usuários do bd
                            foreach (UserGroups group in DAL.List<UserGroups>())
                                userGroups.TryAdd(String.Format("{0}_{1}", group.idGroup, group.idUser), group);

                            var AdFields = ADFields.GetADFields();

                            #endregion
                            LogFile.ADLog("Irá processar: " + totalUsers + " do AD");
                            // Each directory user runs inside its own try block, so one malformed
                            // entry is logged and the rest continue.
                            foreach (var user in searcher.FindAll())
                            {
                                LogFile.ADLog("=========================================================");
                                processed++;
                                LogFile.ADLog("Processando usuário: " + processed + "/" + totalUsers);
                                try
                                {
                                    //Pega informações importantes do AD(Active Directory)
                                    var de = user.GetUnderlyingObject() as DirectoryEntry;
                                    var mail = ((string)de.Properties["mail"].Value);

                                    // objectGuid is read as raw bytes and formatted with the
                                    // standard Guid byte order; that string is the key matched
                                    // against stored objectGuid values.
                                    var adGuid = new Guid((Byte[])(de.Properties["objectGuid"].Value));
                                    var guid = adGuid.ToString();

                                    var status = false;

                                    // A user counts as inactive if the account is disabled or its
                                    // expiration date has passed; status true means inactive.
                                    if (IsAccountDisabled((int)de.Properties["userAccountControl"][0]))
                                        status = true;
                                    else if (((UserPrincipal)user).AccountExpirationDate != null)
                                        status = ((UserPrincipal)user).AccountExpirationDate.Value < DateTime.Now;

                                    // Without displayName the name falls back to the entry's
                                    // relative name, so "CN=Ana Souza" gives "Ana Souza".
                                    var nameAd = (string)de.Properties["displayName"].Value == null
                                        ? de.Name.Split('=')[1]
                                        : (string)de.Properties["displayName"].Value;

                                    LogFile.ADLog("Usuário: " + nameAd + " email: " + mail + " guid: " + guid + " status:" + (status ? "inativo" : "ativo"));

                                    // Each queued row starts with integrated = 0 so Execute picks
                                    // it up, and with the default import group in groups.
                                    var importUser = new Access.ImportUsers
                                    {
                                        id = null,
                                        email = mail,
                                        inativo = status,
                                        integrated = 0,
                                        groups = importGroup.name,
                                        objectGuid = guid
                                    };

                                    // Each mapped AD attribute is converted to the property type
                                    // of its DBColumn. For example, a string "123" for a long
                                    // property becomes 123 in ReflectValueFromTypeCode, and for a
                                    // DateTime? property the value passes through there and
                                    // ChangeType converts it to the underlying DateTime.
                                    foreach (var fld in AdFields)
                                    {
                                        var typeInfo = importUser.GetType().GetProperty(fld.DBColumn);
                                        var valType = typeInfo.PropertyType;
                                        var val = de.Properties[fld.ADFieldName].Value;

                                        val = ReflectValueFromTypeCode(valType, val);

                                        var u = Nullable.GetUnderlyingType(valType) ?? valType;
                                        object safeValue = (val == null) ? null : Convert.ChangeType(val, u);

                                        typeInfo.SetValue(importUser, safeValue, null);
                                    }

                                    // The name must come from an AD mapping; a user whose mapped
                                    // name is empty is counted and skipped without queuing.
                                    if (String.IsNullOrEmpty(importUser.name))
                                    {
                                        skipNoData++;
                                        LogFile.ADLog("Usuário sem nome no AD");
                                        LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                      " Inativados: " + disabled +
                                                      " Inativos ignorados do AD: " + disabledProcAge +
                                                      " Inativos ignorados do Sistema: " + disabledSysAge +
                                                      " Atualizados: " + updated +
                                                      " Nao Atualizados: " + notUpdated +
                                                      " IgnoradosSemNome: " + skipNoData);
                                        continue;
                                    }

                                    //Pega o usu armazenado no bd baseado na guid do ad
                                    Users curUser = null;
                                    guidUsers.TryGetValue(guid, out var dbUser);


                                    // curUser stays set only when every mapped field already
                                    // matches. The comparison is by string form, so a stored "Ana"
                                    // against an AD "Ana Souza" clears curUser and marks the user
                                    // as changed.
                                    if (dbUser != null) //Verifica se houve mudança no active directory em relação ao usuário do bd
                                    {
                                        curUser = dbUser;
                                        foreach (var field in AdFields)
                                        {
                                            var dbValue = dbUser.GetType().GetProperty(field.DBColumn).GetValue(dbUser);
                                            var adValue = de.Properties[field.ADFieldName].Value;
                                            if ((dbValue == null ? "" : dbValue.ToString()) != (adValue == null ? "" : adValue.ToString()))
                                            {
                                                curUser = null;
                                                break;
                                            }
                                        }
                                    }

                                    //Pega os usuários cadastrados no bd baseado no email
                                    var numOfMatchinEmails = 0;
                                    var numOfMatchinActiveEmails = 0;
                                    List<Users> usersWithMatchingEmails;
                                    if (!string.IsNullOrEmpty(mail) && emailUsers.TryGetValue(mail, out usersWithMatchingEmails))
                                    {
                                        numOfMatchinActiveEmails = usersWithMatchingEmails.Count(x => !x.inativo);
                                        numOfMatchinEmails = usersWithMatchingEmails.Count();
                                    }
                                    //Verifica se o usuario do ad atual existe no banco de dados sincronizado com o AD
                                    var existInDatabase = dbUser != null; //Ja sincronizado com o AD
                                    // updated1 starts true for every user with no guid match and
                                    // for a known user with a changed field.
                                    var updated1 = curUser == null; //Registro novo ou foi atualizado

                                    //Verifica se o usuario esta inativo no ad e no bd
                                    if (!existInDatabase && status)
                                    {
                                        disabledProcAge++;
                                        LogFile.ADLog("Usuário inativo não existe no iDSecure");
                                        LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                      " Inativados: " + disabled +
                                                      " Inativos ignorados do AD: " + disabledProcAge +
                                                      " Inativos ignorados do Sistema: " + disabledSysAge +
                                                      " Atualizados: " + updated +
                                                      " Nao Atualizados: " + notUpdated +
                                                      " IgnoradosSemNome: " + skipNoData);
                                        continue;
                                    }
                                    else
                                    {
                                        //Inativar, se estiver ativo no bd
                                        if (existInDatabase && dbUser.inativo != status)
                                        {
                                            updated1 = true;

                                            if (status)
                                            {
                                                disabled++;
                                                LogFile.ADLog("Usuário será inativado no sistema");
                                                LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                              " Inativados: " + disabled +
                                                              " Inativos ignorados do AD: " + disabledProcAge +
                                                              " Inativos ignorados do Sistema: " + disabledSysAge +
                                                              " Atualizados: " + updated +
                                                              " Nao Atualizados: " + notUpdated +
                                                              " IgnoradosSemNome: " + skipNoData);
                                            }
                                        }
                                        else if (numOfMatchinEmails > 0 && numOfMatchinActiveEmails == 0) //se existem usuários com o mesmo email e nenhum está ativo, atualiza
                                            updated1 = true;
                                    }

                                    var newGroups = new List<Groups>();
                                    var originalGroups = new List<Groups>();
                                    // Group handling only applies when some AD attribute is mapped
                                    // to the groups column.
                                    var groupsField = AdFields.FirstOrDefault(x => x.DBColumn == "groups");

                                    if (groupsField != null)
                                    {
                                        var groupsValue = de.Properties[groupsField.ADFieldName].Value;
                                        // A multi-valued attribute arrives as an object array and
                                        // is joined with ';' so both shapes can be split the same
                                        // way.
                                        var groups = groupsValue is object[] groupValues ? string.Join(";", groupValues) : (string)groupsValue;
                                        if (!String.IsNullOrEmpty(groups))
                                        {
                                            // Two readings of the same text are tried. newGroups
                                            // takes each ';' entry as a plain group name, and
                                            // originalGroups extracts the CN part of distinguished
                                            // names. For "CN=Financeiro,OU=Grupos,DC=corp" only
                                            // originalGroups finds "Financeiro", if such a group
                                            // exists. Each token costs an Exist and a Load query.
                                            newGroups = groups.Split(';').Where(x => DAL.Exist<Groups>("name = @value1", x))
                                                .Select(x => DAL.LoadWhere<Groups>("name = @value1", x)).ToList();
                                            originalGroups = groups.Split(new [] { ",", ";" }, StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith("CN="))
                                                .Select(x => x.Replace("CN=", "")).Where(x => DAL.Exist<Groups>("name = @value1", x))
                                                .Select(x => DAL.LoadWhere<Groups>("name = @value1", x)).ToList();
                                        }
                                        else if (!updated1)
                                        {
                                            notUpdated++;
                                            LogFile.ADLog("Usuário não necessita ser atualizado");
                                            LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                          " Inativados: " + disabled +
                                                          " Inativos ignorados do AD: " + disabledProcAge +
                                                          " Inativos ignorados do Sistema: " + disabledSysAge +
                                                          " Atualizados: " + updated +
                                                          " Nao Atualizados: " + notUpdated +
                                                          " IgnoradosSemNome: " + skipNoData);
                                            continue;
                                        }
                                    }
                                    else if (!updated1)
                                    {
                                        notUpdated++;
                                        LogFile.ADLog("Usuário não necessita ser atualizado");
                                        LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                      " Inativados: " + disabled +
                                                      " Inativos ignorados do AD: " + disabledProcAge +
                                                      " Inativos ignorados do Sistema: " + disabledSysAge +
                                                      " Atualizados: " + updated +
                                                      " Nao Atualizados: " + notUpdated +
                                                      " IgnoradosSemNome: " + skipNoData);
                                        continue;
                                    }

                                    LogFile.ADLog("Usuário: " + nameAd + " Groups Count: " + (newGroups.Count + originalGroups.Count()));
                                  
                                    // Also skips an unchanged user whose group values name no
                                    // stored group.
                                    if ((newGroups.Count + originalGroups.Count) == 0 && !updated1)
                                    {
                                        notUpdated++;
                                        LogFile.ADLog("Usuário não necessida ser atualizado");
                                        LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                      " Inativados: " + disabled +
                                                      " Inativos ignorados do AD: " + disabledProcAge +
                                                      " Inativos ignorados do Sistema: " + disabledSysAge +
                                                      " Atualizados: " + updated +
                                                      " Nao Atualizados: " + notUpdated +
                                                      " IgnoradosSemNome: " + skipNoData);
                                        continue;
                                    }


                                    if ((newGroups.Count + originalGroups.Count) > 0)
                                    {
                                        // Once stored groups are found, the default import group
                                        // is dropped and only missing memberships are queued, each
                                        // prefixed with ';', for example ";Financeiro;Compras".
                                        importUser.groups = string.Empty;
                                        foreach (var group in newGroups.Concat(originalGroups))
                                        {
                                            // With curUser null every found group is listed, and
                                            // Execute then skips those the user already belongs
                                            // to. For an unchanged user, only groups absent from
                                            // the snapshot are listed, and any one of them is
                                            // enough to queue the user.
                                            if (curUser == null || !userGroups.TryGetValue(string.Format("{0}_{1}", group.id, curUser.id), out _))
                                            {
                                                updated1 = true;
                                                importUser.groups += ";" + group.name;
                                            }
                                        }
                                    }

                                    // Users reaching this point unchanged and with no missing
                                    // group are not queued. Everything else is saved as a pending
                                    // staging row for Execute.
                                    if (updated1)
                                    {
                                        if (existInDatabase)
                                        {
                                            updated++;
                                            LogFile.ADLog("Usuário será atualizado");
                                            LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                          " Inativados: " + disabled +
                                                          " Inativos ignorados do AD: " + disabledProcAge +
                                                          " Inativos ignorados do Sistema: " + disabledSysAge +
                                                          " Atualizados: " + updated +
                                                          " Nao Atualizados: " + notUpdated +
                                                          " IgnoradosSemNome: " + skipNoData);
                                        }
                                        else
                                        {
                                            added++;
                                            LogFile.ADLog("Usuário novo ou sem Guid no iDSecure");
                                            LogFile.ADLog("Processando: " + processed + " Adicionados: " + added +
                                                          " Inativados: " + disabled +
                                                          " Inativos ignorados do AD: " + disabledProcAge +
                                                          " Inativos ignorados do Sistema: " + disabledSysAge +
                                                          " Atualizados: " + updated +
                                                          " Nao Atualizados: " + notUpdated +
                                                          " IgnoradosSemNome: " + skipNoData);
                                        }
                                        DAL.Save(importUser);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The error is logged with the user's position; that user is
                                    // not queued this run but is looked at again on the next.
                                    LogFile.ADLog($"Usuário: {processed}/{totalUsers} deu erro: {ex.Message} {ex.StackTrace}");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures before or around the loop, such as connecting to the domain or
                    // loading the lookups, end the AD stage. Execute still goes on to process
                    // whatever rows are already pending.
                    LogFile.ADLog(
                        "Erro na primeira parte da rotina de importação de usuários do AD (GetUserFromActiveDirectory): " +
                        ex.Message + " " + ex.StackTrace);
                }
            }
        }
    }
}
