/*
 * Stores access rules with the link tables that attach people, groups, schedules, areas, devices,
 * vehicles and other items to a rule, and sends rules to hardware devices. The rule row holds the
 * scalar columns. The id arrays without a Column attribute carry the links: Validate checks them,
 * SaveComplete rewrites the matching link tables after the row is saved, and LoadComplete reads
 * them back. The idType value switches between a vehicle branch (idType 2, with vehicles and
 * parkings) and a people branch (users, visitors, areas, types, credit types). Any insert, update
 * or delete marks every device for a full sync, and Sync then pushes the rule and its user, group
 * and schedule links to one device.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BrileDex.iDSecure.db;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Access.NewSync;

namespace BrileDex.iDSecure.Access
{

    /// <summary>
    /// Properties with a Column attribute map to the rule row. The array properties are not stored
    /// in the row; they only carry link ids and loaded entities between the caller, Validate,
    /// SaveComplete and LoadComplete.
    /// </summary>
    [Table]
    public class AccessRules : DALobject, IDAL, IConvertDevice<Access_Rules>, IDALSync, IDALCheck, ISendSync
    {
        /// <summary>
        /// Identity key, null until the row is first saved. SaveComplete, ConvertDevice and Sync
        /// read id.Value, which throws InvalidOperationException while it is null.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column(100)]
        public string name { get; set; }
        /// <summary>
        /// Selects the rule branch. Every check in this class treats 2 as a vehicle rule and any
        /// other value as a people rule. AlterTable fills null with 1 for versions below 60.
        /// </summary>
        [Column()]
        public long? idType { get; set; }
        [Column(IsNull = true)]
        public int? ManualAuthorizationOption { get; set; }
        [Column(IsNull = true)]
        public decimal? RandomInspectPercent { get; set; }
        [Column(IsNull = true)]
        public bool? RandomInspectOnExit { get; set; }
        [Column(IsNull = true)]
        public int? ReEntryLockEnabled { get; set; }
        [Column(IsNull = true)]
        public int? ReEntryLockPeriod { get; set; }

        /// <summary>
        /// Compared only with 1 throughout. Any other value, null included, turns off escort
        /// handling in SaveComplete and LoadComplete.
        /// </summary>
        [Column(IsNull = true)]
        public int? EscortEnabled { get; set; }
        [Column(IsNull = true)]
        public bool? IsBiometryDisabled { get; set; }
        [Column(IsNull = true)]
        public bool? IsCardDisabled { get; set; }
        [Column(IsNull = true)]
        public bool? IsPasswordDisabled { get; set; }
        [Column(IsNull = true)]
        public int? EscortPeriod { get; set; }
        [Column(IsNull = true)]
        public int? Coluna1 { get; set; }

        /// <summary>
        /// Group ids saved with isEscort 1 when EscortEnabled is 1; ignored otherwise.
        /// </summary>
        public long[] selectedEscorted { get; set; }
        /// <summary>
        /// User ids saved in UserAccessRules with isEscort 1 when EscortEnabled is 1; ignored
        /// otherwise.
        /// </summary>
        public long[] selectedEscortUsers { get; set; }
        /// <summary>
        /// Each link pairs a long[] of ids, which SaveComplete writes and LoadComplete fills, with
        /// a List-suffixed array of loaded entities. A null id array means leave unchanged on a
        /// path update and skips the emptiness checks in Validate.
        /// </summary>
        public long[] users { get; set; }
        public Users[] usersList { get; set; }

        public long[] groups { get; set; }
        public Groups[] groupsList { get; set; }

        public long[] schedules { get; set; }
        public Scheduls[] schedulesList { get; set; }

        public long[] areas { get; set; }
        public Areas[] areasList { get; set; }

        public long[] types { get; set; }
        public UserTypes[] typesList { get; set; }

        public long[] visitors { get; set; }
        public Users[] visitorsList { get; set; }

        public long[] devices { get; set; }
        public Devices[] devicesList { get; set; }

        public long[] creditTypes { get; set; }
        public CreditTypes[] creditTypesList { get; set; }

        /// <summary>
        /// The tag for this object is the rule name.
        /// </summary>
        public override string TAG { get { return name; } }

        public long[] parkings { get; set; }
        public Parkings[] parkingsList { get; set; }

        public long[] vehicles { get; set; }
        public Vehicles[] vehiclesList { get; set; }

        /// <summary>
        /// Raw link rows, loaded only for people rules with EscortEnabled 1. They keep each link's
        /// isEscort flag, which the plain id arrays do not.
        /// </summary>
        public GroupAccessRules[] groupsAccessRules { get; set; }
        public UserAccessRules[] userAccessRules { get; set; }
        
        /// <summary>
        /// Builds the device-side record. Only id and name carry over, with type fixed at 1 and
        /// priority at 0; escort, inspection and re-entry options are not part of it.
        /// </summary>
        public Access_Rules ConvertDevice()
        {
            Access_Rules obj = new Access_Rules();
            obj.id = id.Value;
            obj.name = name;
            obj.type = 1;
            obj.priority = 0;
            return obj;
        }

        /// <summary>
        /// Throws DALException at the first broken rule. The name check counts other rows with this
        /// name while excluding this id, so saving a rule under its own name passes. Each emptiness
        /// check fires only for a non-null, zero-length array: users, visitors, groups and types
        /// all set to [] throws, but the same call with types null passes.
        /// </summary>
        public void Validate(System.Data.Common.DbConnection db = null)
        {
            long tid = Util.GetLong(this.id);
            if (DAL.Count<AccessRules>("id<>" + tid.ToString() + " and name=@value1", this.name) > 0)
                throw new DALException("Essa regra já existe");

            if (users != null && users.Length == 0 && visitors != null && visitors.Length == 0 && groups != null && groups.Length == 0 && types != null && types.Length == 0)
                throw new DALException("Não é possivel gravar uma regra de acesso sem ter pessoas, departamentos ou tipos relacionados");

            if (schedules != null && schedules.Length == 0)
                throw new DALException("Não é possivel gravar uma regra de acesso sem um horário definido");

            // Vehicle rules add two checks, loading one row per id: each selected group must be
            // stored with idType 2, and each selected device must have vehicleControl set.
            if (idType == 2)
            {
                if (vehicles != null && vehicles.Length == 0 && groups != null && groups.Length == 0)
                    throw new DALException("Não é possivel gravar uma regra de acesso sem ter um veículo ou uma empresa");
                if (parkings != null && parkings.Length == 0)
                    throw new DALException("Não é possivel gravar uma regra de acesso que não sem um estacionamento");

                for (int i = 0; i < groups.Length; i++)
                {
                    string _group = "id = " + groups[i].ToString();
                    // SingleOrDefault expects at most one row for the id and throws if the filter
                    // matches more than one.
                    Groups _g = DAL.List<Groups>(_group).SingleOrDefault();

                    if (_g.idType != 2)
                    {
                        throw new DALException("Todos os grupos das regras de veículos devem ser empresas.");
                    }
                }

                for (int i = 0; i < devices.Length; i++)
                {
                    string _device = "id = " + devices[i].ToString();
                    Devices _d = DAL.List<Devices>(_device).SingleOrDefault();
                    if (!_d.vehicleControl)
                    {
                        throw new DALException("Dispositivos escolhidos devem ter sido configurados para configurar");
                    }
                }
            }
            else
            {
                // People rules repeat the people check and also require a non-empty areas array
                // when one is given.
                if (users != null && users.Length == 0 && visitors != null && visitors.Length == 0 && groups != null && groups.Length == 0 && types != null && types.Length == 0)
                    throw new DALException("Não é possivel gravar uma regra de acesso sem ter pessoas, departamentos ou tipos relacionados");

                if (areas != null && areas.Length == 0)
                    throw new DALException("Não é possivel gravar uma regra de acesso que não sem uma área");
            }
        }
        /// <summary>
        /// Runs before a rule is deleted, and the rule with id 1 can never be deleted. Other
        /// databases return right after that check, so this method clears link rows only under
        /// SQLite. The tables it clears depend on this instance's idType, not on a value read for
        /// the id argument, so the instance should already hold the rule being deleted.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            if (id == 1)
                throw new DALException("Não é possivel excluir a regra de acesso padrão");

            if (!DAL.IsSQLite)
                return;

            DAL.ExecuteNonQuery("DELETE FROM DeviceAccessRules WHERE idAccessRule=" + id.ToString());
            DAL.ExecuteNonQuery("DELETE FROM SchedulAccessRules WHERE idAccessRule=" + id.ToString());
            DAL.ExecuteNonQuery("DELETE FROM GroupAccessRules WHERE idAccessRule=" + id.ToString());

            if (idType == 2)
            {
                DAL.ExecuteNonQuery("DELETE FROM ParkingAccessRules WHERE idAccessRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM VehicleAccessRules WHERE idAccessRule=" + id.ToString());
            }
            else
            {
                DAL.ExecuteNonQuery("DELETE FROM UserAccessRules WHERE idAccessRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM AreaAccessRules WHERE idAccessRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM TypeAccessRules WHERE idAccessRule=" + id.ToString());
                DAL.ExecuteNonQuery("DELETE FROM CreditTypeAccessRules WHERE idAccessRule=" + id.ToString());
            }
        }

        /// <summary>
        /// Rewrites the link tables after the rule row is saved, so id must already have a value.
        /// With isPathUpdate false, every section deletes this rule's links and reinserts them from
        /// the arrays, treating null as empty. With isPathUpdate true, only sections whose array is
        /// non-null are touched. Example: a path update carrying only schedules = [3, 4] replaces
        /// this rule's SchedulAccessRules rows with two rows and leaves every other link as it was.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            // Visitantes e Usuarios
            if (!isPathUpdate || (users != null || visitors != null))
            {
                // Users and visitors share UserAccessRules, so one delete clears both; that is why
                // the block runs when either array is given. A path update carrying only users
                // therefore also drops the stored visitors.
                DAL.ExecuteNonQuery("DELETE FROM UserAccessRules WHERE idAccessRule=" + id.ToString());
                if (users != null)
                {
                    for (int i = 0; i < users.Length; i++)
                    {
                        // With escorts in use, ordinary users are written with isEscort 0
                        // explicitly. Otherwise isEscort keeps whatever default a new
                        // UserAccessRules has.
                        if (selectedEscortUsers != null && EscortEnabled == 1)
                        {
                            UserAccessRules iAcc = new UserAccessRules();
                            iAcc.idAccessRule = this.id.Value;
                            iAcc.idUser = users[i];
                            iAcc.isEscort = 0;
                            DAL.Save(iAcc, idOperator);
                        }
                        else
                        {
                            UserAccessRules iAcc = new UserAccessRules();
                            iAcc.idAccessRule = this.id.Value;
                            iAcc.idUser = users[i];
                            DAL.Save(iAcc, idOperator);
                        }
                    }
                }
                // Escort users are appended as extra rows with isEscort 1 after the ordinary
                // users, so an id present in both arrays gets two rows.
                if (EscortEnabled == 1 && selectedEscortUsers != null)
                {
                    for (int i = 0; i < selectedEscortUsers.Length; i++)
                    {
                        UserAccessRules iAcc = new UserAccessRules();
                        iAcc.idAccessRule = this.id.Value;
                        iAcc.idUser = selectedEscortUsers[i];
                        iAcc.isEscort = 1;
                        DAL.Save(iAcc, idOperator);
                    }
                }
                if (visitors != null)
                {
                    for (int i = 0; i < visitors.Length; i++)
                    {

                        // Visitors get isEscort 0 whenever EscortEnabled is 1, even when
                        // selectedEscortUsers is null, unlike users above.
                        if (EscortEnabled == 1)
                        {
                            UserAccessRules iAcc = new UserAccessRules();
                            iAcc.idAccessRule = this.id.Value;
                            iAcc.idUser = visitors[i];
                            iAcc.isEscort = 0;
                            DAL.Save(iAcc, idOperator);
                        }
                        else
                        {
                            UserAccessRules iAcc = new UserAccessRules();
                            iAcc.idAccessRule = this.id.Value;
                            iAcc.idUser = visitors[i];
                            DAL.Save(iAcc, idOperator);
                        }
                    }
                }
            }

            // Grupos
            if (!isPathUpdate || groups != null || (selectedEscorted != null && EscortEnabled == 1))
            {
                // Group links are also rewritten when only escorted groups are given. A path
                // update with selectedEscorted, no groups and EscortEnabled 1 therefore leaves
                // only the escort rows.
                DAL.ExecuteNonQuery("DELETE FROM GroupAccessRules WHERE idAccessRule=" + id.ToString());
                if (groups != null)
                {
                    for (int i = 0; i < groups.Length; i++)
                    {
                        if (selectedEscorted != null && EscortEnabled == 1)
                        {
                            GroupAccessRules gAcc = new GroupAccessRules();
                            gAcc.idAccessRule = this.id.Value;
                            gAcc.idGroup = groups[i];
                            gAcc.isEscort = 0;
                            DAL.Save(gAcc, idOperator);
                        }
                        else
                        {
                            GroupAccessRules gAcc = new GroupAccessRules();
                            gAcc.idAccessRule = this.id.Value;
                            gAcc.idGroup = groups[i];
                            DAL.Save(gAcc, idOperator);
                        }
                    }
                }
                // Escort group rows carry isEscort 1 and are appended after the ordinary group
                // rows.
                if (selectedEscorted != null)
                {
                    if (EscortEnabled == 1)
                    {
                        for (int i = 0; i < selectedEscorted.Length; i++)
                        {
                            GroupAccessRules gAcc = new GroupAccessRules();
                            gAcc.idAccessRule = this.id.Value;
                            gAcc.idGroup = selectedEscorted[i];
                            gAcc.isEscort = 1;
                            DAL.Save(gAcc, idOperator);
                        }
                    }
                }
            }

            // Horarios
            if (!isPathUpdate || schedules != null)
            {
                // Schedules, areas, devices and types follow the same delete-then-insert pattern,
                // with no escort flag. Deleting first means a repeated call ends with the same
                // rows.
                DAL.ExecuteNonQuery("DELETE FROM SchedulAccessRules WHERE idAccessRule=" + id.ToString());
                if (schedules != null)
                {
                    for (int i = 0; i < schedules.Length; i++)
                    {
                        SchedulAccessRules sAcc = new SchedulAccessRules();
                        sAcc.idAccessRule = this.id.Value;
                        sAcc.idSchedul = schedules[i];
                        DAL.Save(sAcc, idOperator);
                    }
                }
            }

            // Areas
            if (!isPathUpdate || areas != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM AreaAccessRules WHERE idAccessRule=" + id.ToString());
                if (areas != null)
                {
                    for (int i = 0; i < areas.Length; i++)
                    {
                        AreaAccessRules gAcc = new AreaAccessRules();
                        gAcc.idAccessRule = this.id.Value;
                        gAcc.idArea = areas[i];
                        DAL.Save(gAcc, idOperator);
                    }
                }
            }

            // Dispositivos
            if (!isPathUpdate || devices != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM DeviceAccessRules WHERE idAccessRule=" + id.ToString());
                if (devices != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        DeviceAccessRules dAcc = new DeviceAccessRules();
                        dAcc.idAccessRule = this.id.Value;
                        dAcc.idDevice = devices[i];
                        DAL.Save(dAcc, idOperator);
                    }
                }
            }

            
            if (!isPathUpdate || types != null)
            {
                DAL.ExecuteNonQuery("DELETE FROM TypeAccessRules WHERE idAccessRule=" + id.ToString());
                if (types != null)
                {
                    for (int i = 0; i < types.Length; i++)
                    {
                        TypeAccessRules dAcc = new TypeAccessRules();
                        dAcc.idAccessRule = this.id.Value;
                        dAcc.idType = types[i];
                        DAL.Save(dAcc, idOperator);
                    }
                }
            }

            // Vehicle rules also rewrite vehicle and parking links. Other rules run the same area
            // and type rewrite again, which yields the same rows as above, and then credit types.
            // Credit-type links are never touched for vehicle rules.
            if (idType == 2)
            {
                if (!isPathUpdate || vehicles != null)
                {
                    DAL.ExecuteNonQuery("DELETE FROM VehicleAccessRules WHERE idAccessRule=" + id.ToString());
                    if (vehicles != null)
                    {
                        for (int i = 0; i < vehicles.Length; i++)
                        {
                            VehicleAccessRules dAcc = new VehicleAccessRules();
                            dAcc.idAccessRule = this.id.Value;
                            dAcc.idVehicle = vehicles[i];
                            DAL.Save(dAcc, idOperator);
                        }
                    }
                }
                if (!isPathUpdate || parkings != null)
                {
                    DAL.ExecuteNonQuery("DELETE FROM ParkingAccessRules WHERE idAccessRule=" + id.ToString());
                    if (parkings != null)
                    {
                        for (int i = 0; i < parkings.Length; i++)
                        {
                            ParkingAccessRules dAcc = new ParkingAccessRules();
                            dAcc.idAccessRule = this.id.Value;
                            dAcc.idParking = parkings[i];
                            DAL.Save(dAcc, idOperator);
                        }
                    }
                }
            }
            else
            {
                if (!isPathUpdate || areas != null)
                {
                    DAL.ExecuteNonQuery("DELETE FROM AreaAccessRules WHERE idAccessRule=" + id.ToString());
                    if (areas != null)
                    {
                        for (int i = 0; i < areas.Length; i++)
                        {
                            AreaAccessRules gAcc = new AreaAccessRules();
                            gAcc.idAccessRule = this.id.Value;
                            gAcc.idArea = areas[i];
                            DAL.Save(gAcc, idOperator);
                        }
                    }
                }

                if (!isPathUpdate || types != null)
                {
                    DAL.ExecuteNonQuery("DELETE FROM TypeAccessRules WHERE idAccessRule=" + id.ToString());
                    if (types != null)
                    {
                        for (int i = 0; i < types.Length; i++)
                        {
                            TypeAccessRules dAcc = new TypeAccessRules();
                            dAcc.idAccessRule = this.id.Value;
                            dAcc.idType = types[i];
                            DAL.Save(dAcc, idOperator);
                        }
                    }
                }

                if (!isPathUpdate || creditTypes != null)
                {
                    DAL.ExecuteNonQuery("DELETE FROM CreditTypeAccessRules WHERE idAccessRule=" + id.ToString());
                    if (creditTypes != null)
                    {
                        for (int i = 0; i < creditTypes.Length; i++)
                        {
                            CreditTypeAccessRules dAcc = new CreditTypeAccessRules();
                            dAcc.idAccessRule = this.id.Value;
                            dAcc.idCreditType = creditTypes[i];
                            DAL.Save(dAcc, idOperator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the link arrays from the database; level is not read. Each section runs one query
        /// selecting entities whose id appears in this rule's link table, stores them in the
        /// List-suffixed array and projects their ids into the id array, so both arrays share one
        /// order. Groups, devices and schedules load for every rule type.
        /// </summary>
        public void LoadComplete(int level = 0)
        {
            if (idType == 2)
            {
                string sql = "id IN(SELECT idVehicle FROM VehicleAccessRules WHERE idAccessRule=" + id.ToString() + ")";
                vehiclesList = DAL.Array<Vehicles>(sql);
                vehicles = vehiclesList.Select(v => v.id.Value).ToArray();

                sql = "id IN(SELECT idParking FROM ParkingAccessRules WHERE idAccessRule=" + id.ToString() + ")";
                parkingsList = DAL.Array<Parkings>(sql);
                parkings = parkingsList.Select(p => p.id.Value).ToArray();
            }
            else
            {
                // Users and visitors come from one link table and are split by the Users row's
                // idType: 0 for users, 1 for visitors. Escort links are not filtered out, so
                // escort users appear here too, and selectedEscortUsers is never filled.
                string sql1 = "idType = 0 AND id IN(SELECT idUser FROM UserAccessRules WHERE idAccessRule=" + id.ToString() + ")";

                usersList = DAL.Array<Users>(sql1);
                users = usersList.Select(u => u.id.Value).ToArray();

                string sql2 = "idType = 1 AND id IN(SELECT idUser FROM UserAccessRules WHERE idAccessRule=" + id.ToString() + ")";

                visitorsList = DAL.Array<Users>(sql2);
                visitors = visitorsList.Select(u => u.id.Value).ToArray();

                string sql3 = "id IN(SELECT idArea FROM AreaAccessRules WHERE idAccessRule=" + id.ToString() + ")";
                areasList = DAL.Array<Areas>(sql3);
                areas = areasList.Select(a => a.id.Value).ToArray();

                string sql4 = "id IN(SELECT idType FROM TypeAccessRules WHERE idAccessRule=" + id.ToString() + ")";
                typesList = DAL.Array<UserTypes>(sql4);
                types = typesList.Select(a => a.id.Value).ToArray();


                string sql6 = "id IN(SELECT idCreditType FROM CreditTypeAccessRules WHERE idAccessRule=" + id.ToString() + ")";
                creditTypesList = DAL.Array<CreditTypes>(sql6);
                creditTypes = creditTypesList.Select(d => d.id.Value).ToArray();


                // The id arrays above mix escort and ordinary links, so the isEscort flags are
                // available only through these raw rows.
                if (EscortEnabled == 1)
                {
                    string sqlGEscort = "idAccessRule = " + id.ToString();
                    groupsAccessRules = DAL.Array<GroupAccessRules>(sqlGEscort);

                    string sqlUEscort = "idAccessRule = " + id.ToString();
                    userAccessRules = DAL.Array<UserAccessRules>(sqlUEscort);
                }
            }
            
            string sql5 = "id IN(SELECT idGroup FROM GroupAccessRules WHERE idAccessRule=" + id.ToString() + ")";
            groupsList = DAL.Array<Groups>(sql5);
            groups = groupsList.Select(g => g.id.Value).ToArray();

            string sql10 = "id IN(SELECT idDevice FROM DeviceAccessRules WHERE idAccessRule=" + id.ToString() + ")";
            devicesList = DAL.Array<Devices>(sql10);
            devices = devicesList.Select(d => d.id.Value).ToArray();

            string sql11 = "id IN(SELECT idSchedul FROM SchedulAccessRules WHERE idAccessRule=" + id.ToString() + ")";
            schedulesList = DAL.Array<Scheduls>(sql11);
            schedules = schedulesList.Select(s => s.id.Value).ToArray();
        }

       

        /// <summary>
        /// Any change to a rule marks every device for a full sync rather than queuing a per-rule
        /// change. The id argument is not used, and SyncUpdate and SyncDelete behave the same way.
        /// </summary>
        public void SyncInsert(long id)
        {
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

        /// <summary>
        /// Empty; this class does no work in UpdateTable.
        /// </summary>
        public void UpdateTable(string language, int Versao, System.Data.Common.DbConnection db = null)
        {

        }
        /// <summary>
        /// First deletes link rows whose rule no longer exists in AccessRules. It then applies each
        /// step whose threshold exceeds Versao: below 58, null ManualAuthorizationOption becomes 0;
        /// below 60, null RandomInspectPercent becomes 0 and null idType becomes 1; below 88,
        /// RandomInspectPercent is made nullable. Example: Versao 50 runs all three steps in that
        /// order, while Versao 70 runs only the last.
        /// </summary>
        public void AlterTable(string language, int Versao, System.Data.Common.DbConnection db = null)
        {
            // Limpa se sobrou algum lixo
            DAL.TryExecute("DELETE FROM UserAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            DAL.TryExecute("DELETE FROM AreaAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            DAL.TryExecute("DELETE FROM SchedulAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            DAL.TryExecute("DELETE FROM TypeAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            DAL.TryExecute("DELETE FROM ParkingAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            DAL.TryExecute("DELETE FROM VehicleAccessRules WHERE NOT idAccessRule IN (SELECT id FROM AccessRules)");
            
            if(Versao<58)
                DAL.TryExecute("UPDATE AccessRules SET ManualAuthorizationOption = 0 WHERE ManualAuthorizationOption IS NULL");
            if (Versao < 60)
            {
                DAL.TryExecute("UPDATE AccessRules SET RandomInspectPercent = 0 WHERE RandomInspectPercent IS NULL");
                DAL.ExecuteNonQuery("UPDATE AccessRules SET idType = 1 WHERE idType IS NULL");
            }
            if(Versao<88)
            {
                if (DAL.IsMySql)
                    DAL.ExecuteNonQuery("alter table accessrules modify RandomInspectPercent decimal(18, 0) null");

                // SQLite cannot change a column's type in place, so the table is rebuilt on the
                // passed connection. The steps are: rename the old table, create the new one from
                // the current class attributes, copy the nine listed columns, drop the old table
                // and rebuild indexes. Columns missing from the copy list, such as
                // IsBiometryDisabled or RandomInspectOnExit, start with the new table's defaults.
                if(DAL.IsSQLite)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE accessrules RENAME TO accessrules_TEMP");
                    string sql_create_table = DAL.CreateTable<AccessRules>();
                    DAL.ExecuteNonQuery2(db, sql_create_table);
                    DAL.ExecuteNonQuery2(db, "INSERT INTO accessrules (id, name, ManualAuthorizationOption, idType, RandomInspectPercent, ReEntryLockEnabled, ReEntryLockPeriod, EscortEnabled, EscortPeriod) " +
                                                                     "SELECT id, name, ManualAuthorizationOption, idType, RandomInspectPercent, ReEntryLockEnabled, ReEntryLockPeriod, EscortEnabled, EscortPeriod FROM accessrules_TEMP");
                    DAL.ExecuteNonQuery2(db, "DROP TABLE accessrules_TEMP");
                    CreateIndexes(db);
                }

            }
        }
        /// <summary>
        /// Seeds the default rule when the table is created and picks its name by language code.
        /// es-ES and en-US get their own text; any other code gets the Portuguese name. Only name
        /// is set on the new row.
        /// </summary>
        public void CreateTable(string language, System.Data.Common.DbConnection db = null)
        {

            string name;

            name = "Sempre Liberado (Padrão)";

            if (language == "es-ES")
                name = "Siempre Liberado (Estándar)";

            else if (language == "en-US")
                name = "Always Released (Standard)";

            AccessRules t = new AccessRules();
            t.name = name;
            DAL.Save(db, t, 0, false, true);
        }
        /// <summary>
        /// Empty, but AlterTable still calls it after the SQLite rebuild.
        /// </summary>
        public void CreateIndexes(System.Data.Common.DbConnection db = null)
        {
        }

        /// <summary>
        /// Queues one Syncs row per device that has an id. Each row points at that device's own
        /// Devices record and copies the incoming sync's status. Devices with a null id are logged
        /// and skipped. The method then adds 10 to sync.Situacao on the incoming object, which it
        /// does not save.
        /// </summary>
        public void Alloc(Syncs sync)
        {

            List<Devices> list = DAL.List<Devices>();

            foreach (Devices dev in list)
            {
                if (!dev.id.HasValue)
                {
                    LogFile.Error(new Exception(), "AccessRule alloc: Device id nulo: " + dev.host + " " + dev.name);
                    continue;
                }
                
                Syncs newSync = new Syncs();
                newSync.idDevice = dev.id.Value;
                newSync.objTable = "Devices";
                newSync.idTable = dev.id.Value;
                newSync.Status = sync.Status;
                newSync.pis = null;
                newSync.dateChange = DateTime.Now;
                newSync.info = "ALLOC NEW OK";
                Syncs.Save(newSync);
            }

            sync.Situacao += 10;
        }
        /// <summary>
        /// Applies one pending change of rule id to one device and returns whether it succeeded,
        /// with a short message in info. Hardware whose Instance is not a Device returns true with
        /// "incompativel". A delete destroys the rule on the device. Other statuses first load the
        /// row into this instance; if the row is gone, info becomes "DELETE" and false is returned.
        /// </summary>
        public bool Sync(long id, long? idAtDevice, SyncStatus st, BrileDex.Core.Hardware.GenericHardware hardware, long? pis, out string info)
        {
            Device dev = hardware.Instance as Device;
            if (dev == null)
            {
                info = "incompativel";
                return true;
            }

            bool ret = false;

            if (st == SyncStatus.PendingDelete)
            {
                ret = dev.Destroy<Access_Rules>(id);
                if (ret)
                    info = "DELETE";
                else
                    info = dev.LastError == null ? "DELETE" : dev.LastError.Message;
            }
            else if (DAL.Load<AccessRules>(id, this))
            {
                if (st == SyncStatus.PendingUpdate)
                {
                    ret = dev.ConvertModify<Access_Rules>(id, this);
                }
                else if (st == SyncStatus.PendingInsert)
                {
                    ret = dev.ConvertAdd<Access_Rules>(this) > 0;
                }
                else if (st == SyncStatus.PendingForceInsert)
                {
                    // Force insert first removes any copy on the device, but only the add's result
                    // decides ret.
                    ret = dev.Destroy<Access_Rules>(id);
                    ret = dev.ConvertAdd<Access_Rules>(this) > 0;
                }

                // Once the rule itself succeeds, its user, group and schedule links replace the
                // device's links for this rule, in that order. SendItens returns OK unless it
                // throws, so on success info reads "OK" followed by the rule name. Visitors,
                // areas, devices and escort settings are not sent.
                if (ret)
                {
                    info = SendItens<User_Access_Rules>(dev, users);
                    if (info != "OK")
                        return false;

                    info = SendItens<Group_Access_Rules>(dev, groups);
                    if (info != "OK")
                        return false;

                    info = SendItens<Access_Rule_Time_Zones>(dev, schedules);
                    if (info != "OK")
                        return false;

                    // The rule is also attached to portal_id 1 on the device; this call's outcome
                    // does not affect ret.
                    dev.Add(new Portal_Access_Rules() { access_rule_id = this.id.Value, portal_id = 1 });

                    info = info + " " + this.name;
                }
                else
                    if (dev.LastError != null)
                        info = dev.LastError.Message;
                    else
                        info = "ERRO ?";
            }
            else
                info = "DELETE";

            return ret;
        }

        /// <summary>
        /// Replaces one link type on the device for this rule. It first sends a destroy_objects
        /// command whose JSON names the object after T's lowercased type name and filters on
        /// access_rule_id. It then builds one T per id via SetItem and hands the list to AddRange.
        /// Example: for User_Access_Rules and rule 5, the command targets user_access_rules where
        /// access_rule_id is 5. The destroy result is not read, and the method returns OK whenever
        /// it completes.
        /// </summary>
        private string SendItens<T>(Device dev, long[] values) where T : Item_Access_Rules, new()
        {
           
            string tname = typeof(T).Name;

            dev.Command<ObjectResult>("destroy_objects", "{\"object\":\"" + tname.ToLower() + "\",\"where\":{\"" + tname.ToLower() + "\":{\"access_rule_id\":" + id.ToString()  + "}}}", null);

            List<T> list = new List<T>();
            for (int i = 0; i < values.Length; i++)
            {
                T obj = new T();
                obj.access_rule_id = this.id.Value;
                obj.SetItem(values[i]);
                list.Add(obj);
            }

            dev.AddRange<T>(list, 250, false);

            return "OK";
        }
    }
   
}
