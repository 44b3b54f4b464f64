/*
 * Serves the utility web operations for registration data, bulk imports and exports, and auxiliary
 * lookups. Nearly every public method first validates the headers and then calls ServerJWT.Check
 * for a permission. The operator id that Check returns is passed to the DAL saves and deletes, and
 * any exception goes to ServerError. The file imports (CSV, iDFlex users, iDFlex logs) all run
 * through ImportRows, which counts lines and errors for each row. CSV imports of people are staged
 * in the ImportUsers table and then integrated by ImportUsersTask, while visitors are created
 * during the same import. Operations that take a table name resolve it with TableType, then reach
 * the generic DAL calls through the reflection helper ByType.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Access.NewSync;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Devices = BrileDex.iDSecure.Access.Devices;
using Groups = BrileDex.iDSecure.Access.Groups;
using Users = BrileDex.iDSecure.Access.Users;
using StatusResult = BrileDex.iDAccess.StatusResult;
using StagedUser = BrileDex.iDSecure.Access.ImportUsers;
using ImportUsersTask = BrileDex.iDSecure.ImportUsers;

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Operações de cadastro, importação/exportação e consultas auxiliares do IUtilServices
    /// </summary>
    public partial class UtilServices
    {
        /// <summary>
        /// Lista todos os leitores (relés dos equipamentos) com a área atual
        /// </summary>
        public ListResult<DeviceInfo> AllAreaDevices()
        {
            try
            {
                // Header validation comes before the token check. An exception from either of
                // them, or from the query, is passed to ServerError, and the caller receives null.
                ValidateHeaders();
                ServerJWT.Check(typeof(Areas).Name, Permission.Query);
                // Only devices whose parentDeviceId is null are returned, so the iDFace children
                // made by CreateBlockFacial are left out. The selected fields and the join come
                // from Areas.SQLfields and Areas.SQLfrom.
                var ret = new ListResult<DeviceInfo> { data = DAL.Array<DeviceInfo>(Areas.SQLfields + Areas.SQLfrom + "WHERE d.parentDeviceId IS NULL") };
                // Nothing is paged or filtered, so both totals equal the array length. For
                // example, 7 rows give recordsTotal = recordsFiltered = 7.
                ret.recordsTotal = ret.recordsFiltered = ret.data.Length;
                return ret;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Importa pessoas de um CSV pela tabela ImportUsers (mesma rotina da importação do AD)
        /// </summary>
        public ImportUsersResponse SaveImportedUsers(CSV data)
        {
            try
            {
                ValidateHeaders();
                // The id returned by ServerJWT.Check becomes the operator for the saves. With
                // visitors=false, ImportCSV leaves the staged rows for ImportUsersTask to
                // integrate.
                return ImportCSV(data, false, ServerJWT.Check(typeof(Users).Name, Permission.Create));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Importa visitantes de um CSV, registrando o resultado na tabela ImportUsers
        /// </summary>
        public ImportUsersResponse SaveImportedVisitors(CSV data)
        {
            try
            {
                ValidateHeaders();
                // The permission is checked under the name "visitor" rather than a type name. With
                // visitors=true, ImportCSV creates each visitor while it reads the rows.
                return ImportCSV(data, true, ServerJWT.Check("visitor", Permission.Create));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Importa os logs de acesso (campos do access_logs do equipamento) de um arquivo do iDFlex
        /// </summary>
        public ImportLogsResponse ImportLogsFromIdFlexFile(string idDeviceStr, CSV data)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                // An id string that does not parse falls back to 0 and is looked up like any other
                // id. When no device loads, the caller gets 404 with a null body.
                Devices dev = DAL.Load<Devices>(Util.GetLong(idDeviceStr, 0));
                if (dev == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return null;
                }

                var ret = new ImportLogsResponse();
                // Each row is a dictionary from column name to text. An exception inside this
                // lambda is counted by ImportRows as an error for that line, and the next row
                // still runs.
                ImportRows(data, ret, row =>
                {
                    // Rows are deduplicated by the pair (device id, log id from the file). A
                    // second import of the same file skips those rows without counting them as
                    // imported or as errors.
                    long idLog = Util.GetLong(Field(row, "id"));
                    if (DAL.Count<Logs>("idDevice=" + dev.id + " AND idLogDevice=" + idLog) > 0)
                        return;

                    int reader = Util.GetInt(Field(row, "portal_id"));
                    long userDevice = Util.GetLong(Field(row, "user_id"));
                    // A user_id of 0 or less means no user. Otherwise the device-side id is mapped
                    // to the local Users id.
                    long idUser = userDevice > 0 ? Users.GetIdFromIdDevice(userDevice) : 0;
                    // The area is the destination of the device reader whose number equals
                    // portal_id. With no matching reader, idArea stays 0 and the area name stays
                    // null.
                    long idArea = dev.readers.FirstOrDefault(r => r.reader == reader)?.idAreaTo ?? 0;
                    // Event codes above 1000 are stored as AccessGranted, and the raw code goes to
                    // idAttEvent. For example, 1005 gives event AccessGranted with idAttEvent
                    // 1005, while 3 gives event 3 with idAttEvent 0.
                    int evt = Util.GetInt(Field(row, "event"));

                    // The file's time is converted from a Unix value. timeInicioAutorizacao
                    // records the moment of the import instead.
                    DAL.Save(new Logs
                    {
                        deviceName = dev.name,
                        idDevice = dev.id.Value,
                        idLogDevice = idLog,
                        ResetCount = dev.ResetCount,
                        timeInicioAutorizacao = DateTime.Now,
                        time = Util.ConvertFromUnix(Util.GetLong(Field(row, "time"))),
                        @event = evt > 1000 ? (int)iDAccess.EventTypes.AccessGranted : evt,
                        idAttEvent = evt > 1000 ? evt : 0,
                        reader = reader,
                        idUser = idUser,
                        userName = idUser == 0 ? null : Util.GetString(DAL.ExecuteScalar("SELECT name FROM Users WHERE id=" + idUser), null),
                        idArea = idArea,
                        area = idArea == 0 ? null : Util.GetString(DAL.ExecuteScalar("SELECT name FROM Areas WHERE id=" + idArea), null),
                        receivedCardNumber = Util.GetLong(Field(row, "card_value")),
                        info = "from file portal " + reader
                    });
                    // The count rises only after the save returns, so a row whose save throws
                    // counts as an error, not as imported.
                    ret.nImported++;
                });
                return ret;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Importa usuários de um arquivo do iDFlex (id;name;registration;cards;templates;groups, itens separados por '|')
        /// </summary>
        public ImportUsersResponse ImportUsersFromIdFlexFile(CSV data)
        {
            try
            {
                ValidateHeaders();
                // This one operator id is used for every group and user saved during the import.
                long idOperator = ServerJWT.Check(typeof(Users).Name, Permission.Create);
                var ret = new ImportUsersResponse();
                ImportRows(data, ret, row =>
                {
                    long idDevice = Util.GetLong(Field(row, "id"));
                    // A file id of 0 or less never maps to an existing user. A mapped id above 0
                    // loads that user for update. Otherwise a new user is built, with idDevice
                    // left null when the file has no positive id.
                    long id = idDevice > 0 ? Users.GetIdFromIdDevice(idDevice) : 0;
                    Users user = id > 0 ? DAL.Load<Users>(id) : new Users { idDevice = idDevice > 0 ? idDevice : (long?)null };
                    user.name = Field(row, "name");
                    user.registration = Field(row, "registration");
                    // Runs before the save so that the stored validity dates are written back as
                    // text and survive it.
                    KeepDates(user);

                    // Groups are merged: existing memberships stay. Each group name from the file
                    // is added once, and an unknown name creates a group with that name, counted
                    // in nGroups.
                    var groups = new List<long>(user.groups ?? new long[0]);
                    foreach (string name in Items(Field(row, "groups")))
                    {
                        db.Groups group = DAL.LoadWhere<db.Groups>("name=@value1", name);
                        if (group == null)
                        {
                            group = new db.Groups { name = name };
                            DAL.Save(group, idOperator);
                            ret.nGroups++;
                        }
                        // group.id.Value is read right after a new group's save, so that save must
                        // leave the id set.
                        if (!groups.Contains(group.id.Value))
                            groups.Add(group.id.Value);
                    }
                    user.groups = groups.ToArray();

                    var cards = new List<db.Cards>(user.cards ?? new db.Cards[0]);
                    foreach (string card in Items(Field(row, "cards")))
                    {
                        long number = Util.GetLong(card);
                        // Cards that are not positive numbers are skipped, as are numbers the user
                        // already has. For example, "123| 456 |123" for a user without cards adds
                        // 123 and 456, and nCards rises by 2.
                        if (number > 0 && !cards.Any(c => c.number == number))
                        {
                            cards.Add(new db.Cards { number = number });
                            ret.nCards++;
                        }
                    }
                    user.cards = cards.ToArray();

                    var templates = new List<string>(user.templates ?? new string[0]);
                    foreach (string template in Items(Field(row, "templates")))
                    {
                        // A stored entry may hold several templates joined by '|'. Each stored
                        // string is therefore split before comparing, and a template found in any
                        // entry is not added again.
                        if (!templates.Any(t => t.Split('|').Contains(template)))
                        {
                            templates.Add(template);
                            ret.nTemplates++;
                        }
                    }
                    user.templates = templates.ToArray();

                    DAL.Save(user, idOperator);
                    ret.nUsers++;
                    // nUsers and nImported rise together. Each saved row, new or updated, counts
                    // once in both.
                    ret.nImported++;
                });
                return ret;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Arquivo do iDFlex com os usuários que vão para o equipamento (formato de ImportUsersFromIdFlexFile)
        /// </summary>
        public string ExportUsersToIdFlexFile(string idDeviceStr)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Users).Name, Permission.Query);
                // An id that does not parse becomes 0.
                long idDevice = Util.GetLong(idDeviceStr, 0);
                // An empty Users instance is used only to call UserInDevices for each listed user.
                var rules = new Users();
                // The header uses the same column names that ImportUsersFromIdFlexFile reads, so
                // an exported file can be imported again.
                var sb = new StringBuilder(CSV.Line(new object[] { "id", "name", "registration", "cards", "templates", "groups" }));
                // Only users that are neither deleted nor inactive are considered. The device
                // membership is checked user by user, so the work grows with the total user count.
                foreach (Users u in DAL.List<Users>("deleted=0 AND inativo=0"))
                {
                    if (!rules.UserInDevices(u.id.Value).Contains(idDevice))
                        continue;
                    // The first column is the device-side idDevice, not the local id, because the
                    // import maps it back through GetIdFromIdDevice. Cards, templates and groups
                    // are each joined with '|'.
                    sb.Append(CSV.Line(new object[] { u.idDevice, u.name, u.registration,
                        string.Join("|", DAL.ListValues<db.Cards>("number", "idUser=" + u.id)),
                        string.Join("|", DAL.Array<db.Templates>("idUser=" + u.id).Select(t => t.templateDevice)),
                        string.Join("|", GroupNames(u.id.Value)) }));
                }
                return sb.ToString();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Indica se a licença permite cadastrar mais um usuário
        /// </summary>
        public DefaultResponse CanAddUsr()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // A missing license item gives the -1 default. It is reported as an invalid
                // license, not as unlimited.
                int licUserNumber = License.GetNumberOfItens(LicenseItens.NUMBER_OF_USERS, -1);
                if (licUserNumber < 0)
                    return new DefaultResponse { success = false, message = Localization.Translate("InvalidLicenseNoUsers") };
                // A user can be added only while the count is below the limit. With a limit of
                // 100, 99 users succeed, while 100 users return MaxUsers with 100 as its argument.
                if (Users.CountUsers() >= licUserNumber)
                    return new DefaultResponse { success = false, message = Localization.TranslateArgs("MaxUsers", licUserNumber) };
                return new DefaultResponse { success = true };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Não há imagens padrão por objeto neste servidor
        /// </summary>
        public String[] LoadImageDefault(String objName)
        {
            // There is no token check and no try/catch here. After header validation, every call
            // answers 501, with the object name in the status description.
            ValidateHeaders();
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
            WebOperationContext.Current.OutgoingResponse.StatusDescription = "Imagens padrão não disponíveis: " + objName;
            return null;
        }

        /// <summary>
        /// Cabeçalho do CSV de importação de pessoas (colunas da tabela ImportUsers)
        /// </summary>
        public String LoadExampleCSV()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // The header is the ADFields mapping column list. ImportCSV reads the same list,
                // so the example file matches what the import accepts.
                return CSV.Line(ADFields.ListValidADFieldMappingColumns());
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Cabeçalho do CSV de importação de visitantes (mesmas colunas)
        /// </summary>
        public String LoadVisitorExampleCSV()
        {
            // Both templates come from the same call, so the people and visitor example files are
            // identical.
            return LoadExampleCSV();
        }

        /// <summary>
        /// Resultado das importações registradas na tabela ImportUsers, em CSV
        /// </summary>
        public string LoadResults()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Users).Name, Permission.Query);
                var sb = new StringBuilder(CSV.Line(new object[] { "name", "cpf", "email", "integrated", "dtIntegration", "errDescription" }));
                // Every row of the staging table is listed in id order, including rows from
                // earlier imports, not only the latest one.
                foreach (StagedUser r in DAL.List<StagedUser>(null, "id"))
                    sb.Append(CSV.Line(new object[] { r.name, r.cpf, r.email, r.integrated, r.dtIntegration, r.errDescription }));
                return sb.ToString();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// The permission is checked against the raw type name. For users and visitor, TableType
        /// returns a where clause on the user type. Deleted rows are included here.
        /// </summary>
        public long[] getAllIds(string type)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(type, Permission.Query);
                Type t = TableType(type, out string where);
                // ByType closes IdsOf over the resolved class; a null where is passed through as
                // is.
                return (long[])ByType(nameof(IdsOf), t, where);
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public long[] getAllUndeletedIds(string type)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(type, Permission.Query);
                Type t = TableType(type, out string where);
                // Same as getAllIds, but Undeleted adds deleted=0 when the class has a deleted
                // property.
                return (long[])ByType(nameof(IdsOf), t, Undeleted(t, where));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// With no filter from TableType, each id is deleted directly. For users and visitor, each
        /// id is first counted under the type filter, so an id of the other user type is skipped
        /// without error.
        /// </summary>
        public StatusResult MultipleDelete(string type, long[] ids)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(type, Permission.Exclude);
                Type t = TableType(type, out string where);
                foreach (long id in ids ?? new long[0])
                    if (where == null || (int)ByType(nameof(CountOf), t, where + " AND id=" + id) > 0)
                        ByType(nameof(DeleteOf), t, id, idOperator);
                // The answer is 200 even when some ids did not exist or were skipped. A null ids
                // array deletes nothing.
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        /// <summary>
        /// Encerra o acesso dos visitantes (validade agora) e, se pedido, exclui os cartões deles
        /// </summary>
        public StatusResult MultipleRemoveAccessVisitors(MultipleRemoveAccess multipleRemoveAccess)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check("visitor", Permission.Edit);
                // Ids that do not load, or that belong to someone other than a visitor, are
                // skipped without error.
                foreach (long id in multipleRemoveAccess.ids ?? new long[0])
                {
                    Users user = DAL.Load<Users>(id);
                    if (user == null || user.idType != (int)UserTypeID.Visitante)
                        continue;
                    if (multipleRemoveAccess.removeCards)
                        user.cards = new db.Cards[0];
                    // The start date is kept from Ativacao, and the end becomes now, formatted
                    // with the general "g" pattern of the configured language. With pt-BR, for
                    // example, that is dd/MM/yyyy HH:mm.
                    user.shelfStartLife = user.Ativacao;
                    user.shelfLife = DateTime.Now.ToString("g", new CultureInfo(Config.Language));
                    DAL.Save(user, idOperator);
                }
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        /// <summary>
        /// The permission is checked against the raw type. On any exception the answer is false,
        /// which cannot be told apart from an id that is taken.
        /// </summary>
        public bool isIdFree(string type, long id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(type, Permission.Query);
                return new Users().IsIdFree(type, id);
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        /// <summary>
        /// Nomes dos módulos (telas) que o tipo de operador pode acessar
        /// </summary>
        public string[] getScreenAutorization(string id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // An id that does not parse becomes 0 and gets the modules authorized for type 0.
                int idType = Util.GetInt(id, 0);
                // Type 1 receives every value of the three module enums. Any other type receives
                // only the modules OperatorTypes authorizes for it.
                IEnumerable<int> modules = idType == 1
                    ? Enum.GetValues(typeof(GlobalModules)).Cast<int>().Concat(Enum.GetValues(typeof(ModulesAccess)).Cast<int>()).Concat(Enum.GetValues(typeof(ModulesTime)).Cast<int>())
                    : OperatorTypes.GetAutorizedModules(idType).Select(m => m.idModule);
                // Each number is named by GlobalModules first, then ModulesAccess, and otherwise
                // ModulesTime. A value defined in more than one enum takes the first enum's name,
                // and Distinct removes repeated names.
                return modules.Select(m => Enum.IsDefined(typeof(GlobalModules), m) ? ((GlobalModules)m).ToString()
                    : Enum.IsDefined(typeof(ModulesAccess), m) ? ((ModulesAccess)m).ToString()
                    : ((ModulesTime)m).ToString()).Distinct().ToArray();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public string ChangeCredit(CreditChange value)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(CreditTypeUsers).Name, Permission.Edit);
                // newBalance and addBalance are both passed on, and CreditTypeUsers.SaveCtu
                // decides how they combine. The method answers the literal "OK", or null after an
                // error.
                CreditTypeUsers.SaveCtu(value.idUser, value.idCreditType, value.newBalance, value.addBalance, idOperator);
                return "OK";
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Quantidade de registros (não excluídos) da tabela
        /// </summary>
        public string CountTablesRegisters(string tablename)
        {
            try
            {
                ValidateHeaders();
                // Only a valid token is required; no permission is checked for the table being
                // counted.
                ServerJWT.Check();
                Type t = TableType(tablename, out string where);
                // The count comes back as text. The visitor and users names count only their user
                // type.
                return ByType(nameof(CountOf), t, Undeleted(t, where)).ToString();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Recoloca os e-mails na fila de envio (tarefa "emails")
        /// </summary>
        public StatusResult ResendEmails(long[] emailAccessIds)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(EmailRules).Name, Permission.Edit);
                // Each id is reset to integrated=0 with its own statement, and unknown ids update
                // nothing.
                foreach (long id in emailAccessIds ?? new long[0])
                    DAL.ExecuteNonQuery("UPDATE EmailAccess SET integrated=0 WHERE id=@value1", id);
                // The "emails" task is flagged once after the loop, even for an empty list.
                SyncTask.Set("emails");
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        /// <summary>
        /// Verifica se o equipamento pode trocar entre controle de pessoas e de veículos (nenhuma regra do tipo atual o usa)
        /// </summary>
        public StatusTest CanChangeDeviceMode(string idDevice)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Query);
                long id = Util.GetLong(idDevice, 0);
                Devices dev = DAL.Load<Devices>(id, false);
                if (dev == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return new StatusTest { success = false };
                }
                // vehicleControl chooses which rules to scan. A device in vehicle mode is checked
                // against rules of idType 2, and any other device against idType 1. Each rule is
                // fully loaded to read its device list.
                foreach (AccessRules rule in DAL.List<AccessRules>("idType=" + (dev.vehicleControl ? 2 : 1)))
                {
                    rule.LoadComplete();
                    // The first rule that lists the device returns the translated error matching
                    // the device's current mode.
                    if (rule.devices.Contains(id))
                        return new StatusTest { success = false, error = Localization.Translate(dev.vehicleControl ? "VehicleRulesUsingThisDeviceError" : "AccessRulesUsingThisDeviceError") };
                }
                return new StatusTest { success = true };
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public bool SaveConfigField(ConfigFields value)
        {
            try
            {
                ValidateHeaders();
                // The save's return value must be positive for true; errors answer false.
                return DAL.Save(value, ServerJWT.Check(typeof(ConfigFields).Name, Permission.Edit)) > 0;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        /// <summary>
        /// Grava os valores dos campos personalizados de um registro (substitui o valor já gravado do mesmo campo)
        /// </summary>
        public bool SaveCustomFields(ConfigFieldsValues[] values)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(Users).Name, Permission.Edit);
                foreach (ConfigFieldsValues value in values ?? new ConfigFieldsValues[0])
                {
                    // Values are keyed by (IdConfigField, IdRecord). Reusing the stored Id makes
                    // the save overwrite that row instead of adding a second value for the same
                    // field and record.
                    ConfigFieldsValues old = DAL.LoadWhere<ConfigFieldsValues>("IdConfigField=@value1 AND IdRecord=@value2", value.IdConfigField, value.IdRecord);
                    if (old != null)
                        value.Id = old.Id;
                    DAL.Save(value, idOperator);
                }
                // Answers true even for a null or empty array. The loop stops at the first
                // exception, and values saved before it remain.
                return true;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        public bool SaveADField(ADFields value)
        {
            try
            {
                ValidateHeaders();
                // AD field mappings require the CONFIG module's Edit permission, not a table
                // permission.
                return DAL.Save(value, ServerJWT.Check(GlobalModules.CONFIG.ToString(), Permission.Edit)) > 0;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        public bool SaveADFields(ADFields[] values)
        {
            try
            {
                ValidateHeaders();
                // Each mapping is saved in order with the same operator. A null array saves
                // nothing and still answers true.
                long idOperator = ServerJWT.Check(GlobalModules.CONFIG.ToString(), Permission.Edit);
                foreach (ADFields value in values ?? new ADFields[0])
                    DAL.Save(value, idOperator);
                return true;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        /// <summary>
        /// Transforma o visitante em pessoa
        /// </summary>
        public StatusResult PromoteVisitor(long id)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(Users).Name, Permission.Create);
                Users user = DAL.Load<Users>(id);
                // A missing user and a user who is not a visitor both answer 404.
                if (user == null || user.idType != (int)UserTypeID.Visitante)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return new StatusResult(404, "Not Found");
                }
                // Only idType changes; every other field is saved as loaded.
                user.idType = (int)UserTypeID.Padrao;
                DAL.Save(user, idOperator);
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        /// <summary>
        /// Campos personalizados com os valores do registro informado em ?id= (sem id, valores vazios)
        /// </summary>
        public CustomFields[] Customfield()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // A missing or non-numeric id becomes 0. The LEFT JOIN keeps every configured
                // field, and FieldText has no stored value when the record has none for that
                // field.
                long idRecord = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id"], 0);
                DataTable dt = DAL.Select("SELECT cf.Id, cf.Label, cf.TypeField, cfv.FieldText FROM configfields cf " +
                    "LEFT JOIN configfieldsvalues cfv ON cfv.IdConfigField = cf.Id AND cfv.IdRecord = @value1", idRecord);
                return dt.Rows.Cast<DataRow>().Select(r => new CustomFields
                {
                    idConfigField = Util.GetLong(r["Id"]),
                    label = Util.GetString(r["Label"]),
                    type = Util.GetString(r["TypeField"]),
                    value = Util.GetString(r["FieldText"])
                }).ToArray();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Indica se o leitor biométrico USB (porta do WebSocket) está configurado
        /// </summary>
        public bool IsBioUSBConfigured()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // A port of 0, or no configured port (default 0), means not configured.
                return Config.Values[Parameters.FingerprintPort, 0] > 0;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        /// <summary>
        /// Valor de escolta na regra: type users/visitor usa o usuário, senão o grupo (-1 se não estiver na regra)
        /// </summary>
        public int IsEscort(String type, String idAccessRule, string idGroup)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(AccessRules).Name, Permission.Query);
                long idRule = Util.GetLong(idAccessRule, 0);
                long id = Util.GetLong(idGroup, 0);
                // "users" and "visitor" are compared exactly, including case. In that branch, the
                // idGroup argument is used as a user id, and a null from Users.IsEscort becomes
                // -1.
                if (type == "users" || type == "visitor")
                    return new Users { id = id }.IsEscort(idRule) ?? -1;
                return GroupEscort(idRule, id);
            }
            catch (Exception x) { ServerError(x); return -1; }
        }

        public SyncDevice[] DevicesSyncStatus()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Query);
                // When listDeviceSync is null, an empty array is returned instead of null. Each
                // item carries the device id and its DevSyncStatus.
                return Access.NewSync.Devices.listDeviceSync?.Values.Select(d => new SyncDevice { id = d.id.Value, syncStatus = d.DevSyncStatus }).ToArray() ?? new SyncDevice[0];
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// The three mode endpoints differ only in the mode they pass. Failures go to ServerError,
        /// and nothing is returned to the caller.
        /// </summary>
        public void EmergencyMode()
        {
            OperatingMode(Access.NewSync.Devices.DeviceOperatingMode.EmergencyAllOpen);
        }

        public void LockDownMode()
        {
            OperatingMode(Access.NewSync.Devices.DeviceOperatingMode.Lockdown);
        }

        public void NormalMode()
        {
            OperatingMode(Access.NewSync.Devices.DeviceOperatingMode.Normal);
        }

        public List<ConfigFields> ListCustomFields(String userType)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // A non-numeric userType becomes 0.
                return ConfigFields.GetConfigFieldsByUserType(Util.GetInt(userType, 0));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Leitores que ainda não estão em nenhuma planta baixa (para uma planta nova)
        /// </summary>
        public ReaderFloorplan[] GetReadersFloorplan()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Floorplans).Name, Permission.Query);
                // A Floorplans with id 0 is fully loaded so that readersFloorplan holds the
                // readers a new plan can use.
                var floorplan = new Floorplans { id = 0 };
                floorplan.LoadComplete();
                return floorplan.readersFloorplan;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Grupos para restrição de um novo tipo de operador (nenhum liberado)
        /// </summary>
        public GroupsRestriction[] GetRestrictGroups()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(OperatorTypes).Name, Permission.Query);
                // Loading an OperatorTypes with id 0 gives the restriction list of a type that has
                // no saved groups.
                var operatorType = new OperatorTypes { id = 0 };
                operatorType.LoadComplete();
                return operatorType.groupsRestrictions;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public List<ADFields> ListADFields()
        {
            try
            {
                ValidateHeaders();
                // Listing AD mappings requires the CONFIG module's Query permission.
                ServerJWT.Check(GlobalModules.CONFIG.ToString(), Permission.Query);
                return ADFields.GetADFields();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public List<string> ListValidADFieldMappingColumns()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(GlobalModules.CONFIG.ToString(), Permission.Query);
                return ADFields.ListValidADFieldMappingColumns();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Pede uma foto à câmera da integração e devolve a imagem em base64 (usuário novo: arquivo do operador)
        /// </summary>
        public String TakePhoto(long userId, long integrationId)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check();
                // A new user (userId 0 or less) is keyed by the negated operator id. Operator 7
                // gets -7, for example, so different operators capturing at the same time use
                // different files.
                long id = userId > 0 ? userId : -idOperator;
                string file = db.Integration.UserFileName(id);
                // Any earlier file is deleted first, so the polling below finds only the new
                // capture.
                if (File.Exists(file))
                    File.Delete(file);

                // The user is queued for the integration, then its camera task is flagged to take
                // the photo and write the file.
                db.Integration.AddUserToIntegrations(id, integrationId);
                SyncTask.Set("integrationCamera" + integrationId);
                // The file is polled every 100 ms up to 100 times, about 10 seconds. An
                // IOException while the file is still being written is ignored, and the next pass
                // retries.
                for (int i = 0; i < 100; i++)
                {
                    Thread.Sleep(100);
                    if (File.Exists(file))
                    {
                        try
                        {
                            return Convert.ToBase64String(File.ReadAllBytes(file));
                        }
                        catch (IOException) { }
                    }
                }
                // If no readable file appears in time, the caller gets 404 with a null body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return null;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public long GetUserId()
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check();
                // The 0 default covers a result that Util.GetLong cannot convert. This is the
                // highest id, not a count.
                return Util.GetLong(DAL.ExecuteScalar("SELECT MAX(ID) FROM Users"), 0);
            }
            catch (Exception x) { ServerError(x); return 0; }
        }

        public List<Devices> ListChildDevices(String id)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Devices).Name, Permission.Query);
                // An id that does not parse becomes 0.
                return DAL.List<Devices>("parentDeviceId=" + Util.GetLong(id, 0));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Grava a catraca facial (equipamento pai) e cria um equipamento iDFace filho para cada idFace (o primeiro é a entrada)
        /// </summary>
        public Devices[] CreateBlockFacial(Devices device)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(Devices).Name, Permission.Create);
                // The parent is saved first so that its id exists for the children's
                // parentDeviceId.
                DAL.Save(device, idOperator);
                var list = new List<Devices> { device };
                // idfaceCount children are created, named after the parent with a 1-based index.
                // With a count of 3 and the name "Gate", they are "Gate 1" to "Gate 3", and each
                // copies the parent's user, password and language.
                for (int i = 1; i <= Util.GetInt(device.idfaceCount, 0); i++)
                {
                    var child = new Devices
                    {
                        name = device.name + " " + i,
                        model = (int)iDAccess.DeviceModels.iDFace,
                        parentDeviceId = device.id,
                        user = device.user,
                        password = device.password,
                        language = device.language
                    };
                    DAL.Save(child, idOperator);
                    list.Add(child);
                }
                // list[0] is the parent, so list[1] is the first child, and it becomes the entry
                // device. The parent is saved a second time only when children exist.
                if (list.Count > 1)
                {
                    device.entryChildDeviceId = list[1].id;
                    DAL.Save(device, idOperator);
                }
                // Sincroniza como DALWebAPI.Insert: a catraca e os iDFace filhos
                foreach (Devices d in list)
                    d.SyncInsert(d.id.Value);
                return list.ToArray();
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public StatusResult UpdateBlockFacial(Devices[] deviceArray)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                foreach (Devices device in deviceArray ?? new Devices[0])
                    device.SyncUpdate(DAL.Save(device, idOperator));
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        public StatusResult DeleteBlockFacial(String id)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(Devices).Name, Permission.Exclude);
                long idParent = Util.GetLong(id, 0);
                // Children are deleted before the parent. Each sync delete runs only after its
                // DAL.Delete succeeds.
                foreach (long idChild in DAL.ListValues<Devices>("id", "parentDeviceId=" + idParent))
                    if (DAL.Delete<Devices>(idChild, idOperator))
                        new Devices().SyncDelete(idChild);
                // 404 is answered whenever the parent delete fails, even if children were deleted
                // above.
                if (DAL.Delete<Devices>(idParent, idOperator))
                {
                    new Devices().SyncDelete(idParent);
                    return new StatusResult(200, "OK");
                }

                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return new StatusResult(404, "Not Found");
            }
            catch (Exception x) { return ServerError(x); }
        }

        /// <summary>
        /// Lista de grupos sem os ids enviados
        /// </summary>
        public ListResult<Groups> ListGroups(long[] payload)
        {
            try
            {
                ValidateHeaders();
                // The operator id from the token and the payload both go to
                // ListResult<Groups>.Search, which builds the result.
                return ListResult<Groups>.Search(ServerJWT.Check(typeof(Groups).Name, Permission.Query), payload);
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        public List<MultipleIsEscortResponseItem> MultipleIsEscort(MultipleIsEscortParameters payload)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(AccessRules).Name, Permission.Query);
                var ret = new List<MultipleIsEscortResponseItem>();
                // A null idGroups gives an empty list.
                foreach (long idGroup in payload.idGroups ?? new List<long>())
                {
                    db.Groups group = DAL.Load<db.Groups>(idGroup, false);
                    // A group that does not load still produces an item, with idType 0. isEscort
                    // is -1 when the group has no link to the rule.
                    ret.Add(new MultipleIsEscortResponseItem { idGroup = idGroup, idType = group?.idType ?? 0, isEscort = GroupEscort(payload.idAccessRule, idGroup) });
                }
                return ret;
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        /// <summary>
        /// Indica se o estacionamento está com todas as vagas ocupadas
        /// </summary>
        public bool IsParkingFull(string idParking)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(typeof(Parkings).Name, Permission.Query);
                long id = Util.GetLong(idParking, 0);
                Parkings parking = DAL.Load<Parkings>(id, false);
                if (parking == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return false;
                }
                // The parking is full once the VehicleLocation rows reach the spot quantity. With
                // 50 spots, 50 locations give true and 49 give false. A parking that does not load
                // answers 404 and false.
                return DAL.Count<VehicleLocation>("idParking=" + id) >= parking.parkingSpotsQty;
            }
            catch (Exception x) { ServerError(x); return false; }
        }

        /// <summary>
        /// Exporta as pessoas (ou visitantes) no CSV de importação (colunas da ImportUsers, grupos separados por ';')
        /// </summary>
        public Stream ExportSaas(bool visitors)
        {
            try
            {
                ValidateHeaders();
                ServerJWT.Check(visitors ? "visitor" : typeof(Users).Name, Permission.Query);
                // The columns are the same mapping list that ImportCSV reads, so the export can be
                // imported again.
                List<string> columns = ADFields.ListValidADFieldMappingColumns();
                var sb = new StringBuilder(CSV.Line(columns));
                foreach (Users u in DAL.List<Users>("deleted=0 AND idType=" + (int)(visitors ? UserTypeID.Visitante : UserTypeID.Padrao)))
                    sb.Append(CSV.Line(columns.Select(c => c == "groups" ? string.Join(";", GroupNames(u.id.Value)) : typeof(Users).GetProperty(c)?.GetValue(u))));

                // The headers are set before the stream is returned. The CSV text is encoded as
                // UTF-8 bytes.
                WebOperationContext.Current.OutgoingResponse.ContentType = "text/csv";
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition", "attachment; filename=" + (visitors ? "visitors" : "users") + ".csv");
                return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
            }
            catch (Exception x) { ServerError(x); return null; }
        }

        #region auxiliares

        /// <summary>
        /// Grava as linhas na ImportUsers: pessoas são integradas pela rotina ImportUsers, visitantes são gravados aqui
        /// </summary>
        private ImportUsersResponse ImportCSV(CSV data, bool visitors, long idOperator)
        {
            var ret = new ImportUsersResponse();
            List<string> columns = ADFields.ListValidADFieldMappingColumns();
            var ids = new List<long>();
            ImportRows(data, ret, row =>
            {
                // Each row becomes one staging record with integrated 0. Only non-empty cells are
                // copied, so empty cells leave the default value.
                var item = new StagedUser { dtCreation = DateTime.Now, integrated = 0 };
                foreach (string col in columns)
                    if (Field(row, col).Length > 0)
                        SetText(item, col, Field(row, col));

                if (visitors)
                {
                    try
                    {
                        // The same columns are copied onto a new visitor. Validity texts come from
                        // the dateLimit and dateStartLimit cells, which are read even when they
                        // are not in the mapped list.
                        var user = new Users { idType = (int)UserTypeID.Visitante };
                        foreach (string col in columns)
                            if (Field(row, col).Length > 0)
                                SetText(user, col, Field(row, col));
                        user.shelfLife = Field(row, "dateLimit");
                        user.shelfStartLife = Field(row, "dateStartLimit");
                        // Group names from the staged record are split on ';' and matched by exact
                        // name. Unknown names are dropped rather than created, unlike the iDFlex
                        // import.
                        user.groups = Items(item.groups, ';').Select(g => DAL.LoadWhere<db.Groups>("name=@value1", g)?.id).Where(g => g.HasValue).Select(g => g.Value).ToArray();
                        DAL.Save(user, idOperator);
                        // integrated 2 marks a created visitor, and the record notes its new user
                        // id for LoadResults.
                        item.integrated = 2;
                        item.errDescription = "Insert visitor. idUser " + user.id;
                    }
                    catch (Exception ex)
                    {
                        // A failed visitor is marked 3 with the exception message. The row is
                        // still staged and is not counted by ImportRows as an error.
                        item.integrated = 3;
                        item.errDescription = ex.Message;
                    }
                    item.dtIntegration = DateTime.Now;
                }
                // The staging row is saved for people and visitors alike, and its id is kept so
                // the outcome can be read back.
                ids.Add(DAL.Save(item));
            });

            // For people, the rows are still at integrated 0 here, and ImportUsersTask.Execute is
            // called before the read-back, so the results reflect whatever that task wrote.
            if (!visitors)
                ImportUsersTask.Execute(null);

            if (ids.Count > 0)
            {
                // Only the rows staged by this call are read back. Any state other than 2,
                // including a 0 left unchanged, counts as an error with the name and description.
                foreach (StagedUser r in DAL.List<StagedUser>("id IN (" + string.Join(",", ids) + ")"))
                {
                    if (r.integrated == 2)
                        ret.nImported++;
                    else
                    {
                        ret.nErrors++;
                        ret.errors.Add(r.name + ": " + r.errDescription);
                    }
                }
            }
            // nUsers mirrors nImported. nErrors may combine exceptions caught by ImportRows with
            // staged rows that did not reach 2.
            ret.nUsers = ret.nImported;
            return ret;
        }

        /// <summary>
        /// Percorre as linhas do arquivo contando-as; a linha que falha conta como erro, com o número dela na mensagem
        /// </summary>
        private static void ImportRows(CSV data, GeneralImportResponse ret, Action<Dictionary<string, string>> import)
        {
            foreach (var row in data.Rows())
            {
                // nLines rises before the import runs, so the message carries the row's 1-based
                // position among the rows data.Rows() returns. A failing third row gives "3:
                // message", for example.
                ret.nLines++;
                try
                {
                    import(row);
                }
                catch (Exception ex)
                {
                    ret.nErrors++;
                    ret.errors.Add(ret.nLines + ": " + ex.Message);
                }
            }
        }

        private void OperatingMode(Access.NewSync.Devices.DeviceOperatingMode mode)
        {
            try
            {
                ValidateHeaders();
                // All three modes need Edit on Devices, and the mode is applied to every device at
                // once.
                ServerJWT.Check(typeof(Devices).Name, Permission.Edit);
                DeviceMessageOperatingMode.SetOperatingModeForAllDevices(mode);
            }
            catch (Exception x) { ServerError(x); }
        }

        private static int GroupEscort(long idAccessRule, long idGroup)
        {
            // -1 when no GroupAccessRules row links the group to the rule; otherwise the stored
            // isEscort value.
            return DAL.LoadWhere<GroupAccessRules>("idAccessRule=" + idAccessRule + " AND idGroup=" + idGroup)?.isEscort ?? -1;
        }

        private static List<string> GroupNames(long idUser)
        {
            // Group names come through the UserGroups link table, in the order the query returns
            // them.
            return DAL.ToList<string>("SELECT g.name FROM Groups g INNER JOIN UserGroups ug ON ug.idGroup = g.id WHERE ug.idUser = " + idUser);
        }

        /// <summary>
        /// Users.Validate recalcula as datas de validade a partir dos textos shelfLife/shelfStartLife: mantém as gravadas
        /// </summary>
        private static void KeepDates(Users user)
        {
            // People (Padrao) keep only the date ("d"), while other types keep date and time
            // ("g"), both in the configured language. A null dateLimit gives null text.
            user.shelfLife = user.dateLimit?.ToString(user.idType == (int)UserTypeID.Padrao ? "d" : "g", new CultureInfo(Config.Language));
            user.shelfStartLife = user.Ativacao;
        }

        private static string Field(Dictionary<string, string> row, string name)
        {
            // A missing column reads as empty text, so callers can test Length and parse it
            // without null checks.
            return row.TryGetValue(name, out string value) ? value : "";
        }

        private static IEnumerable<string> Items(string value, char separator = '|')
        {
            // Null becomes empty; items are trimmed and empty ones dropped. For example, " a| |b"
            // gives "a" and "b".
            return (value ?? "").Split(separator).Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        /// <summary>
        /// Atribui o texto do CSV à propriedade de mesmo nome, convertido para o tipo dela
        /// </summary>
        private static void SetText(object obj, string field, string value)
        {
            // The property lookup is case-sensitive. A column with no writable property of that
            // name is ignored.
            PropertyInfo pi = obj.GetType().GetProperty(field);
            if (pi == null || !pi.CanWrite)
                return;
            // Nullable properties are set through their underlying type. Types other than string,
            // long, int, bool and DateTime are left unchanged, and a date that does not parse
            // becomes now.
            Type t = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
            if (t == typeof(string)) pi.SetValue(obj, value);
            else if (t == typeof(long)) pi.SetValue(obj, Util.GetLong(value));
            else if (t == typeof(int)) pi.SetValue(obj, Util.GetInt(value));
            else if (t == typeof(bool)) pi.SetValue(obj, Util.GetBool(value));
            else if (t == typeof(DateTime)) pi.SetValue(obj, Util.GetDate(value, DateTime.Now));
        }

        /// <summary>
        /// Classe da tabela pelo nome (users e visitor filtram o tipo de usuário)
        /// </summary>
        private static Type TableType(string type, out string where)
        {
            where = null;
            string name = type ?? "";
            // "visitor", "visitors" and "users" are matched case-insensitively, and all map to
            // Users with a user-type filter. "users" keeps its own text because the type lookup
            // below also ignores case.
            if (name.ToLower() == "visitor" || name.ToLower() == "visitors")
            {
                where = "idType=" + (int)UserTypeID.Visitante;
                name = "Users";
            }
            else if (name.ToLower() == "users")
                where = "idType=" + (int)UserTypeID.Padrao;

            // The three namespaces are searched in order, and the first class marked with
            // TableAttribute wins. An unknown or unmarked name throws DALException, which callers
            // pass to ServerError.
            foreach (string ns in new[] { "BrileDex.iDSecure.Access.", "BrileDex.iDSecure.db.", "BrileDex.iDSecure.Time." })
            {
                Type t = typeof(DAL).Assembly.GetType(ns + name, false, true);
                if (t != null && t.IsDefined(typeof(TableAttribute), false))
                    return t;
            }
            throw new DALException("Tabela inválida: " + type);
        }

        private static string Undeleted(Type t, string where)
        {
            // A class without a deleted property gets the where unchanged, possibly null. The
            // visitor filter, for example, becomes that filter followed by " AND deleted=0".
            if (t.GetProperty("deleted") == null)
                return where;
            return string.IsNullOrEmpty(where) ? "deleted=0" : where + " AND deleted=0";
        }

        private static object ByType(string method, Type t, params object[] args)
        {
            try
            {
                // The private static generic helper is found by name and closed over t. args must
                // match that helper's parameters exactly; IdsOf, for example, takes only where.
                return typeof(UtilServices).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(t).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // Reflection wraps the helper's exceptions. Rethrowing the inner one with its
                // original stack lets ServerError see, for example, a DALException as if the
                // helper were called directly. The plain throw keeps the catch from falling
                // through.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// IdsOf, DeleteOf and CountOf are reached here through ByType with the table class
        /// resolved at run time.
        /// </summary>
        private static long[] IdsOf<T>(string where) where T : new()
        {
            return DAL.ListValues<T>("id", where).ToArray();
        }

        private static bool DeleteOf<T>(long id, long idOperator) where T : new()
        {
            return DAL.Delete<T>(id, idOperator);
        }

        private static int CountOf<T>(string where) where T : new()
        {
            return DAL.Count<T>(where);
        }

        #endregion
    }
}
