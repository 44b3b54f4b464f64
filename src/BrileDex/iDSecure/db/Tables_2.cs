/*
 * Maps several database tables to classes through column attributes, each with hooks that the data
 * layer calls to seed, migrate, validate, delete, save and load rows. Identification rules keep
 * their people, groups, types and modes in separate link tables. SaveComplete rewrites those links
 * after the rule row is saved, and LoadComplete reads them back into id arrays and row arrays.
 * Record types are tied to devices, and Alloc spreads one table-level sync entry into per-device
 * Syncs rows. Operator-type permissions and groups, and security audit events, are stored
 * alongside.
 */
namespace BrileDex.iDSecure.db
{
    using BrileDex.iDAccess;
    using BrileDex.Core.Hardware;
    using BrileDex.iDSecure.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Xml.Serialization;
    using System.Runtime.Serialization;
    using BrileDex.Core.Resources;

    /// <summary>
    /// A named rule whose members live in four link tables. The id arrays carry members in and out,
    /// and the matching *List arrays hold full rows after LoadComplete.
    /// </summary>
    [Table]
    public class IdentificationRules : IDALCheck, IDAL
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {

        }
        /// <summary>
        /// Seeds one default rule named in the install language. The name is Portuguese unless
        /// language is exactly "es-ES" or "en-US".
        /// </summary>
        public void CreateTable(string language, DbConnection db = null)
        {
            string n = "Verificação 1:N (Padrão)";
            if (language == "es-ES")
            {
                n = "Verificación 1:N (Estándar)";
            }
            else if (language == "en-US")
            {
                n = "Verification 1:N (Standard)";
            }

            // Saved through the given connection with operator 0. CanDelete protects rule id 1,
            // and ModeIdentificationRules.CreateTable links rule 1 to mode 1, so both treat this
            // seed as rule 1.
            DAL.Save(db, new IdentificationRules { name = n, id = -1 }, 0, false, true);

        }

        public void CreateIndexes(DbConnection db = null)
        {

        }

        /// <summary>
        /// Null until the row is saved. Validate reads a null id as 0, and SaveComplete reads it
        /// with .Value, so SaveComplete needs a saved row.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public string name { get; set; }
        /// <summary>
        /// lista de identificadores das usuários
        /// </summary>
        public long[] users { get; set; }
        /// <summary>
        /// Filled only by LoadComplete. SaveComplete writes from the id arrays, so changes made
        /// only to the *List arrays are not stored.
        /// </summary>
        public Users[] usersList { get; set; }
        /// <summary>
        /// lista com identificadores dos setores
        /// </summary>
        public long[] groups { get; set; }
        public Groups[] groupsList { get; set; }
        /// <summary>
        /// lista com os indentificadores dos tipos
        /// </summary>
        public long[] types { get; set; }
        public UserTypes[] typesList { get; set; }
        /// <summary>
        /// lista com identificadores dos visitantes
        /// </summary>
        public long[] visitors { get; set; }
        /// <summary>
        /// Visitors share UserIdentificationRules with users. LoadComplete tells them apart by the
        /// user's idType: 0 for users and 1 for visitors.
        /// </summary>
        public Users[] visitorsList { get; set; }
        /// <summary>
        /// lista com os indentificadores das configurações de identificação
        /// </summary>
        public long[] identificationModes { get; set; }
        public IdentificationModes[] identificationModesList { get; set; }

        public void Validate(DbConnection db = null)
        {
            long idt = Util.GetLong(id, 0);
            if (DAL.Count<IdentificationRules>("id<>" + idt.ToString() + " and name=@value1", name) > 0)
            {
                throw new DALException("Essa regra já existe");
            }
            // Each `?.Length == 0` is false for a null array. So this rejects only when all five
            // arrays are present and empty; a rule whose arrays are all null passes.
            if (users?.Length==0 && visitors?.Length == 0 && groups?.Length == 0 && types?.Length == 0 && identificationModes?.Length == 0)
            {
                throw new DALException("Não é possivel gravar uma regra de identificação sem ter pessoas, departamentos ou tipos relacionados");
            }
        }
        /// <summary>
        /// Rule 1 can never be deleted. On SQLite the four link tables are cleared here for this
        /// rule; on other engines nothing is deleted here, and the MySQL constraint on
        /// ModeIdentificationRules cascades from identificationrules.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            if(id == 1)
            {
                throw new DALException("Não é possível excluir a regra de identificação padrão");
            }

            if (DAL.IsSQLite)
            {
                DAL.ExecuteNonQuery("DELETE FROM UserIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM GroupIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM TypeIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM ModeIdentificationRules WHERE idIdentificationRule=" + id.ToString());
            }
        }

        /// <summary>
        /// Each link table is rewritten as delete-then-insert for this rule. When isPathUpdate is
        /// set, a table is touched only when its array was sent, and a null array keeps the stored
        /// links. Otherwise every table is cleared, and a null array leaves it empty.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            // Users and visitors share one table, so sending either rewrites both. With
            // isPathUpdate, users=[3] and visitors=null, all rows for the rule are deleted and
            // only user 3 is inserted, so stored visitors are dropped.
            if (!isPathUpdate || users != null || visitors != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM UserIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                if (users != null)
                {
                    for (int i = 0; i < users.Length; i++)
                    {
                        // One link row is saved per array entry, under the calling operator's id.
                        DAL.Save(new UserIdentificationRules { idIdentificationRule = id.Value, idUser = users[i] }, idOperator, false, false);
                    }
                }
                if (visitors != null)
                {
                    for (int i = 0; i < visitors.Length; i++)
                    {
                        DAL.Save(new UserIdentificationRules { idIdentificationRule = id.Value, idUser = visitors[i] }, idOperator, false, false);
                    }
                }
            }
            // Groups, types and modes each have their own table, so each is rewritten on its own.
            if (!isPathUpdate || groups != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM GroupIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                if (groups != null)
                {
                    for (int i = 0; i < groups.Length; i++)
                    {
                        DAL.Save(new GroupIdentificationRules { idIdentificationRule = id.Value, idGroup = groups[i] }, idOperator, false, false);
                    }
                }
            }
            if (!isPathUpdate || types != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM TypeIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                if (types != null)
                {
                    for (int i = 0; i < types.Length; i++)
                    {
                        DAL.Save(new TypeIdentificationRules { idIdentificationRule = id.Value, idType = types[i] }, idOperator, false, false);
                    }
                }
            }
            if (!isPathUpdate || identificationModes != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM ModeIdentificationRules WHERE idIdentificationRule=" + id.ToString());
                if (identificationModes != null)
                {
                    for (int i = 0; i < identificationModes.Length; i++)
                    {
                        DAL.Save(new ModeIdentificationRules { idIdentificationRule = id.Value, idIdentificationMode = identificationModes[i] }, idOperator, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Each member kind is loaded twice: once as full rows through a subselect on its link
        /// table, and once as ids taken from those rows. After loading, each id array matches its
        /// list.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            // Only users with idType 0 land here, and only those with idType 1 land in visitors. A
            // linked user with any other idType appears in neither.
            usersList = DAL.Array<Users>("idType = 0 AND id IN(SELECT idUser FROM UserIdentificationRules WHERE idIdentificationRule=" + id.ToString() + ")");
            users = usersList.Select<Users, long>(u => u.id.Value).ToArray();
            visitorsList = DAL.Array<Users>("idType = 1 AND id IN(SELECT idUser FROM UserIdentificationRules WHERE idIdentificationRule=" + id.ToString() + ")");
            visitors = visitorsList.Select<Users, long>(u => u.id.Value).ToArray();
            groupsList = DAL.Array<Groups>("id IN(SELECT idGroup FROM GroupIdentificationRules WHERE idIdentificationRule=" + id.ToString() + ")");
            groups = groupsList.Select<Groups, long>(g => g.id.Value).ToArray();
            typesList = DAL.Array<UserTypes>("id IN(SELECT idType FROM TypeIdentificationRules WHERE idIdentificationRule=" + id.ToString() + ")");
            types = typesList.Select(a => a.id.Value).ToArray();
            identificationModesList = DAL.Array<IdentificationModes>("id IN(SELECT idIdentificationMode FROM ModeIdentificationRules WHERE idIdentificationRule=" + id.ToString() + ")");
            identificationModes = identificationModesList.Select(a => a.id.Value).ToArray();
        }

    }

    /// <summary>
    /// Record types sent to devices. Each type is linked to devices through DeviceLogTypes and
    /// synced per device through Syncs rows.
    /// </summary>
    [Table]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
    public class LogTypes : DALobject, IDALCheck, IDAL, IConvertDevice<BrileDex.iDAccess.Log_Types>, ISendSync
    {

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

           
        }
        /// <summary>
        /// Databases upgraded from a version below 47 get behavior reset to 0 on every row.
        /// </summary>
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 47)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE LogTypes SET Behavior = 0");
            }
        }
        /// <summary>
        /// The type that New() instantiates. Because the field is public and static, pointing it at
        /// a subclass makes New return that subclass. A type that does not derive from LogTypes
        /// makes New return null, because of the `as` cast.
        /// </summary>
        public static Type typeClass = typeof(LogTypes);
        /// <summary>
        /// Seeds one default type with behavior 0, named by language the same way as the default
        /// identification rule.
        /// </summary>
        public void CreateTable(string language, DbConnection db = null)
        {
            string n = "Tipo Padrão";
            if(language == "es-ES")
            {
                n = "Tipo Estándar";
            }
            else if(language == "en-US")
            {
                n = "Standard Type";
            }

            DAL.Save<LogTypes>(db, new LogTypes() { name = n, id = -1, behavior = 0 }, 0, false, true);

        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        #region Attributes

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        /// <summary>
        /// The id used on devices. SaveComplete copies id into it when it is unset, and
        /// ConvertDevice reads it with .Value.
        /// </summary>
        [Column(IsNull = true)]
        public long? idAtDevice { get; set; }
        [Column(100)]
        public string name { get; set; }
        [Column(IsNull = true)]
        public int behavior { get; set; }


        #endregion

        #region Relations

        public long[] devices { get; set; }
        public Devices[] devicesList { get; set; }

        public static LogTypes New()
        {
            return Activator.CreateInstance(LogTypes.typeClass) as LogTypes;
        }

        #endregion

        /// <summary>
        /// For example, id 7 gives "T L7", and a null id gives "T L".
        /// </summary>
        public override string TAG
        {
            get { return "T L" + id.ToString(); }
        }
        /// <summary>
        /// A device may hold at most 10 record types. For each device, the links to other types are
        /// counted, excluding this one (id 0 when new). 10 already means this one would be the
        /// eleventh, so it throws; 9 passes. Runs only when devices is non-null.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            if (devices != null)
            {
                // devicesList is used when present. Otherwise the rows for the devices ids are
                // fetched, and an empty devices array gives no devices to check.
                foreach (var d in devicesList ?? (devices.Length > 0 ? DAL.Array<Devices>("id IN(" + string.Join(",", devices) + ")") : new Devices[0]))
                {
                    if (DAL.Count<DeviceLogTypes>("idDevice = " + d.id.ToString() + " AND idLogType <> " + Util.GetLong(id, 0).ToString()) >= 10)
                    {
                        throw new DALException(string.Format(Localization.Translate("DeviceCannotHasMoreThan10RecordTypes"), d.name));
                    }
                }
            }
        }
        /// <summary>
        /// Never refuses. It only removes the type's device links before the row goes.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            DAL.ExecuteNonQuery("DELETE FROM DeviceLogTypes WHERE idLogType = " + id.ToString());
        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {

            // The device ids are handed to DeviceLogTypes.Set under the calling operator.
            DeviceLogTypes.Set(id, idOperator, devices);

            if (!idAtDevice.HasValue)
            {
                idAtDevice = id;
            }
        }

        /// <summary>
        /// devicesList comes from Devices rows through a subselect. devices is read straight from
        /// the link table, so a link whose device row is absent appears only in devices.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            devicesList = DAL.Array<Devices>("id IN(SELECT idDevice FROM DeviceLogTypes WHERE idLogType=" + id.ToString() + ")");
            devices = DAL.ToArray<long>("SELECT idDevice from DeviceLogTypes where idLogType = " + id.ToString());
        }

        /// <summary>
        /// idAtDevice.Value throws InvalidOperationException when idAtDevice is null, so the type
        /// must have been saved first.
        /// </summary>
        public Log_Types ConvertDevice()
        {
            return new Log_Types()
            {
                id = idAtDevice.Value,
                name = this.name
            };
        }


        public virtual List<long> LogTypesInDevices(long idAtDevice)
        {
            return DAL.ToList<long>("SELECT id FROM Devices");
        }
        
        /// <summary>
        /// Turns one table-level sync entry for a type into per-device Syncs rows (idDevice&gt;0).
        /// A pending delete marks every device row for pending delete. An insert or update
        /// reconciles device rows with the current DeviceLogTypes links. The incoming entry is then
        /// marked successful.
        /// </summary>
        public void Alloc(Syncs sync)
        {
            if (sync.Status == SyncStatus.PendingDelete)
            {

                // Every device row for this type gets the sync's idAtDevice and a pending-delete
                // status. cnt is the number of rows changed, one per device.
                int cnt = Syncs.ExecuteNonQuery("UPDATE Syncs " +
                                                " SET idatdevice = " + sync.idAtDevice.ToString() +
                                                ", Situacao=" + ((int)(SyncStatus.PendingDelete)).ToString() +
                                                " WHERE idDevice>0 AND  objTable='LogTypes' AND idTable=" + sync.idTable.ToString());
                // The log text is chosen by count: none, one, or many devices.
                if (cnt == 0)
                {
                    Logger.AddLog("Usuário " + sync.idTable.ToString() + " não está em nenhum equipamento");
                }
                else if (cnt == 1)
                {
                    Logger.AddLog("Excluindo usuário " + sync.idTable.ToString() + " de 1 equipamento");
                }
                else
                {
                    Logger.AddLog("Excluindo usuário " + sync.idTable.ToString() + " de " + cnt.ToString() + " equipamentos");
                }
                sync.Status = SyncStatus.SuccessDelete;

            }
            else if (sync.Status == SyncStatus.PendingInsert || sync.Status == SyncStatus.PendingUpdate)
            {
                // devices where the log type is associated.
                var additional = DAL.ToList<long>("SELECT idDevice FROM DeviceLogTypes where idLogType = " + sync.idTable.ToString());
                // The existing device rows for this type.
                var newSync = Syncs.List("idDevice>0 AND objTable='LogTypes' AND idTable=" + sync.idTable.ToString());
                //Update the Syncs in newSync
                foreach (var item in newSync)
                {
                    // A device that is still linked gets an update, and an unlinked one gets a
                    // delete. Removing each handled device leaves in additional only devices that
                    // have no row yet. With links {1,2} and rows for {2,3}: device 2 is updated, 3
                    // is deleted, and 1 gets a new insert.
                    item.Status = additional.Contains(item.idDevice) ? SyncStatus.PendingUpdate : SyncStatus.PendingDelete;
                    item.dateChange = DateTime.Now;
                    item.info = "ALLOC CHANGE OK";
                    Syncs.Save(item);
                    additional.Remove(item.idDevice);
                }
                // new syncs
                foreach (var item in additional)
                {
                    // New rows carry the incoming sync's idAtDevice.
                    Syncs.Save(new Syncs() { idDevice = item, objTable = "LogTypes", idTable = sync.idTable, idAtDevice = sync.idAtDevice, Status = SyncStatus.PendingInsert, dateChange = DateTime.Now, info = "ALLOC NEW OK" });
                }

                sync.Status = SyncStatus.SuccessUpdate;
            }
            else
            {
                // Any other status leaves the entry unchanged and is only logged.
                Logger.AddLog("User Invalid State " + sync.Status.ToString());
            }
        }

        public bool Sync(long id, long? idAtDevice, SyncStatus st, GenericHardware hardware, long? pis, out string info)
        {
            // Sending is left entirely to the hardware object, which sets info.
            return hardware.SendLogType(this, id, idAtDevice, st, out info);
        }


    }


    /// <summary>
    /// Link table between identification rules and identification modes. On MySQL, deleting either
    /// parent cascades to its links.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkModeIdentificationRules` FOREIGN KEY (`idIdentificationRule`) REFERENCES `identificationrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,\r\n" +
                                       "CONSTRAINT `fkModeIdentificationRules2` FOREIGN KEY(`idIdentificationMode`) REFERENCES `identificationModes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class ModeIdentificationRules : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

        }
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {

        }
        public void CreateTable(string language, DbConnection db = null)
        {
            // Seeds the link between the default rule 1 and mode 1.
            DAL.Save(db, new ModeIdentificationRules { idIdentificationRule = 1, idIdentificationMode = 1 }, 0, false, false);
        }

        public void CreateIndexes(DbConnection db = null)
        {

        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idIdentificationRule { get; set; }
        [Column]
        public long idIdentificationMode { get; set; }

        public IdentificationRules IdentificationRule { get { return null; } }
        public IdentificationModes IdentificationMode { get { return null; } }
    }

    /// <summary>
    /// One permission row per module for an operator type. LoadComplete resolves the module from
    /// the GlobalModules enum.
    /// </summary>
    [Table]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class OperatorTypeModules : IDALCheck, IDAL
    {
        #region Attributes

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idOperatorType { get; set; }

        [Column]
        public int idModule { get; set; }

        [Column]
        public int idPermission { get; set; }

        [Column(IsNull = true)]
        public int? id2 { get; set; }


        #endregion

        #region Relations
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Modules module { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Replaces an operator type's module rows with values. Each value is saved, the ids of
        /// saved rows are collected, and every other row of that type is deleted. A null type id
        /// does nothing. Null or empty values leave the filter empty, so every row of the type is
        /// deleted.
        /// </summary>
        public static void Set(long? _idOperatorType, long idOperator, OperatorTypeModules[] values)
        {
            if (!_idOperatorType.HasValue)
            {
                return;
            }
            string filter = "";
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // id2 is reset to 0 on every row saved here.
                    values[i].id2 = 0;
                    // New rows, or rows without a type, are assigned to the target type.
                    if (!values[i].id.HasValue || values[i].idOperatorType == 0)
                    {
                        values[i].idOperatorType = (int)_idOperatorType.Value;
                    }
                    // Only rows whose Save returns a positive value join the keep list. Saving ids
                    // 4 and 9 gives " AND NOT id IN(4,9)".
                    if (DAL.Save(values[i], idOperator, true, false) > 0)
                    {
                        filter += values[i].id.ToString() + ",";
                    }
                }
            }
            if (filter.Length > 0)
            {
                // Substring drops the trailing comma left by the loop.
                filter = " AND NOT id IN(" + filter.Substring(0, filter.Length - 1) + ")";
            }
            DAL.ExecuteNonQuery("DELETE FROM OperatorTypeModules WHERE idOperatorType =" + _idOperatorType.ToString() + filter);

        }
        public void Validate(DbConnection db = null)
        {

        }
        public void CanDelete(long id, long idOperator)
        {

        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {

        }

        /// <summary>
        /// idModule 0 or below leaves module null. A number not defined in GlobalModules gets its
        /// digits as the name, because Enum.ToString does that.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            if (idModule > 0)
            {
                module = new Modules();
                module.id = idModule;
                module.name = ((GlobalModules)idModule).ToString();
            }
        }

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

        }
        /// <summary>
        /// Below version 32, the table moves from old column names (operatortype_id, module_id,
        /// permission_id) to the current ones. cnt counts current-name columns and cnt2 counts
        /// old-name columns.
        /// </summary>
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 32)
            {

                int cnt = 0;
                int cnt2 = 0;
                if (DAL.IsMsSql)
                {
                    // On SQL Server both counts come from the sysobjects and syscolumns catalogue
                    // views.
                    cnt = Util.GetInt(DAL.ExecuteScalar("SELECT count(1) from sysobjects a inner join syscolumns b on b.id = a.id where a.name = 'OperatorTypeModules' and b.name in ('idModule', 'idOperatorType', 'idPermission')"), 0);
                    cnt2 = Util.GetInt(DAL.ExecuteScalar("SELECT count(1) from sysobjects a inner join syscolumns b on b.id = a.id where a.name = 'OperatorTypeModules' and b.name in ('Module_id', 'OperatorType_id', 'Permission_id')"), 0);
                }
                if (DAL.IsSQLite || DAL.IsMySql)
                {
                    // On SQLite and MySQL the column names of a one-row select are checked. Only
                    // idOperatorType is matched, case-sensitively; operatortype_id is matched in
                    // any case.
                    foreach (var jj in DAL.Select("SELECT * from OperatorTypeModules limit 1").Columns)
                    {
                        if (jj.ToString() == "idOperatorType")
                        {
                            cnt++;
                        }
                        if (jj.ToString().ToLower() == "operatortype_id")
                        {
                            cnt2++;
                        }
                    }
                }
                // Rebuild when the current column is missing or an old one is present. On an
                // engine that is none of the three, cnt stays 0, so the rebuild always runs.
                if (cnt == 0 || cnt2 != 0)
                {
                    // The old table is renamed and a fresh one is created from this class's column
                    // attributes. Rows are then copied, mapping the old columns to the new ones,
                    // and the temporary table is dropped.
                    DAL.RenameTable("OperatorTypeModules", "OperatorTypeModules_TEMP", db);
                    string xSQL = DAL.CreateTable<OperatorTypeModules>(db);
                    DAL.ExecuteNonQuery2(db, xSQL);

                    string l = "";
                    if (DAL.IsMsSql)
                    {
                        // SQL Server accepts explicit values in an identity column only while
                        // IDENTITY_INSERT is ON. This keeps the old ids, and it is switched off
                        // after the copy.
                        l += "SET IDENTITY_INSERT OperatorTypeModules ON \r\n";
                    }
                    l += " INSERT INTO OperatorTypeModules (id, idOperatorType, idModule, idPermission)  SELECT id, operatortype_id, module_id, permission_id FROM OperatorTypeModules_TEMP ";
                    if (DAL.IsMsSql)
                    {
                        l += "\r\n SET IDENTITY_INSERT OperatorTypeModules OFF ";
                    }
                    DAL.ExecuteNonQuery2(db, l);
                    // A failed drop is swallowed, so the migration still completes and the
                    // temporary table may remain.
                    try
                    {
                        DAL.ExecuteNonQuery2(db, "DROP TABLE OperatorTypeModules_TEMP");
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        public void CreateTable(string language, DbConnection db = null)
        {

        }

        public void CreateIndexes(DbConnection db = null)
        {

        }
        #endregion

    }

    /// <summary>
    /// Groups por tipo de operação
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkOperatorTypeGroups` FOREIGN KEY (`idOperatorType`) REFERENCES `operatortypes` (`id`) ON DELETE CASCADE ON UPDATE CASCADE,\r\n" +
                                             "                               CONSTRAINT `fkOperatorTypeGroups2` FOREIGN KEY(`idGroup`) REFERENCES `groups` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class OperatorTypeGroups : DALobject, IDALCheck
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

        public override string TAG
        {
            // Just the id as text; a null id gives an empty string.
            get { return id.ToString(); }
        }

        #region Attributes

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idOperatorType { get; set; }
        [Column]
        public long idGroup { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Applies explicit inserts and deletes rather than replacing the set. Inserts run first,
        /// so a pair present in both lists ends up deleted.
        /// </summary>
        public static void Set(bool isPathUpdate, long idOperator, List<OperatorTypeGroups> listInsert, List<OperatorTypeGroups> listDelete)
        {
            if (listInsert != null)
                foreach (OperatorTypeGroups o in listInsert)
                {
                    DAL.Save(o, idOperator, isPathUpdate, false);
                }
            if (listDelete != null)
                foreach (OperatorTypeGroups o in listDelete)
                {
                    // Deletes match on the operator type and group pair, not on id, so every row
                    // with that pair is removed.
                    var filter = "idOperatorType = " + o.idOperatorType.ToString() + " AND idGroup = " + o.idGroup.ToString();
                    DAL.ExecuteNonQuery("DELETE FROM operatortypegroups WHERE " + filter);
                }
        }
        #endregion

    }


    /// <summary>
    /// Audit event table. There is no seed and no migration; only indexes are added.
    /// </summary>
    [Table]
    public class SecurityAuditLog : DALobject, IDALCheck
    {
        public void CreateTable(string Language, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        /// <summary>
        /// Indexes cover the usual filter columns, plus Severity with Timestamp together. All five
        /// sit in one try, so a failure skips the indexes after it and is only logged.
        /// </summary>
        public void CreateIndexes(DbConnection db = null)
        {
            try
            {
                DAL.AddIndex("SecurityAuditLog", "EventType", false, db, 30);
                DAL.AddIndex("SecurityAuditLog", "Timestamp", false, db, 30);
                DAL.AddIndex("SecurityAuditLog", "ClientIP", false, db, 30);
                DAL.AddIndex("SecurityAuditLog", "Username", false, db, 30);
                DAL.AddIndex("SecurityAuditLog", "Severity, Timestamp", false, db, 30);
            }catch (Exception ex)
            {
                Logger.AddLog("Erro ao criar índices para SecurityAuditLog: " + ex.Message);
            }
        }

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            
        }

        #region Attributes
        
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        
        [Column]
        public string EventType { get; set; }
        
        [Column]
        public string EventSubType { get; set; }
        
        [Column]
        public string Severity { get; set; }
        
        [Column]
        public string Message { get; set; }
        
        [Column]
        public string Username { get; set; }
        
        [Column]
        public string ClientIP { get; set; }
        
        [Column]
        public string UserAgent { get; set; }
        
        /// <summary>
        /// A non-nullable DateTime, so an unset value is stored as DateTime.MinValue.
        /// </summary>
        [Column]
        public DateTime Timestamp { get; set; }
        
        [Column]
        public string Details { get; set; }
        #endregion

        public override string TAG
        {
            // Null parts become empty text in string concatenation, so the result always contains
            // " - ".
            get { return EventType + " - " + Message; }
        }
    }
}
