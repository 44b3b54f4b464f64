/*
 * Maps one row of the Users table to an object and holds the rules for creating, checking, saving,
 * loading and syncing a user. Validate runs before the row is written. It turns the text date
 * fields into dates, checks the license limit, document uniqueness, cards and visitor limits, and
 * assigns a new id. SaveComplete needs the saved id and stores cards, templates, groups and
 * photos, then updates the static blacklist cache. LoadComplete fills the same related arrays back
 * for display and editing. For device sync, Alloc queues one Syncs row per device, Sync hands the
 * object to the hardware layer, and ConvertDevice and the Sync* helpers build the device-side
 * records. The schema and data migrations in UpdateTable and AlterTable are keyed by a stored
 * version number.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Data;
using System.Data.Common;
using BrileDex.iDAccess;
using System.Drawing;
using BrileDex.iDSecure.Tools;
using System.Text;
using BrileDex.Core.Tools;
using BrileDex.Core.Resources;
using BrileDex.Core.Hardware;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using User = BrileDex.iDAccess.Users;
using DeviceCards = BrileDex.iDAccess.Cards;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Several members are virtual, and New() builds whatever type typeClass holds, so a derived
    /// class can replace the device list, rules, deletion, save and load steps.
    /// </summary>
    [Table]
    public class Users : DALobject, IDALCheck, ISendSync, IDAL, IConvertDevice<User>
    {
        /// <summary>
        /// New() calls Activator.CreateInstance on this type, so assigning a class derived from
        /// Users here makes every New() return that class. A type not derived from Users makes
        /// New() return null through the as cast.
        /// </summary>
        public static Type typeClass = typeof(Users);

        /// <summary>
        /// Columns copied from the old table into the rebuilt one during the non-MS SQL, non-MySQL
        /// rebuilds in UpdateTable. Any column left out of this list takes its default in the new
        /// table, which is why the second rebuild adds canUseFacial and expireOnDateLimit as
        /// literal values.
        /// </summary>
        private const String MigrationColumns = "id, name, registration, pis, senha, barras, cpf, rg, phone, email, emailacesso, hash, salt, admin, contingency, deleted, idDevice, endereco, bairro, cidade, cep, admissao, cargo, telefone, ramal, pai, mae, nascimento, sexo, estadoCivil, nacionalidade, naturalidade, idResponsavel, responsavelNome, idType, dateLimit, visitorCompany, blackList, dateStartLimit, pisAnterior, comments, allowParkingSpotCompany, idArea, dataLastLog, timeOfRegistration, objectGuid, inativo, veiculo_marca, veiculo_modelo, veiculo_cor, veiculo_placa, photoTimestamp";

        /// <summary>
        /// Applies data and schema changes for a database at version Versao, with each block gated
        /// by a range. For example, Versao 140 runs the first block, then the Versao &lt; 152
        /// fallback, then the Versao &lt; 156 block. Versao 150 runs the 148–151 block and the &lt;
        /// 156 block. Versao 156 or above runs nothing.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao == 140)
            {
                // Clears photoIdFaceState for every user and moves every stored photoTimestamp
                // forward by one, so each photo's timestamp differs from the value it had before
                // this step.
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET photoIdFaceState = NULL ");
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET photoTimestamp = photoTimestamp+1 WHERE photoTimestamp is NOT NULL");
                if (DAL.IsMsSql)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE users ALTER COLUMN photoIdFaceState int; ");
                }
                else if (DAL.IsMySql)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE users MODIFY COLUMN photoIdFaceState int; ");
                }
                else
                {
                    // Engines other than MS SQL and MySQL change the column by rebuilding the
                    // table. The steps are: rename the table, create a new one from the current
                    // class mapping, copy the listed columns, drop the old copy, then add the
                    // indexes to the new table.
                    String columns = MigrationColumns + ", photoIdFaceState";
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE Users RENAME TO Users_TEMP");
                    String createSql = DAL.CreateTable<Users>(null);
                    DAL.ExecuteNonQuery2(db, createSql);
                    DAL.ExecuteNonQuery2(db, "INSERT INTO Users (" + columns + ")SELECT " + columns + " FROM Users_TEMP");
                    DAL.ExecuteNonQuery2(db, "DROP TABLE IF EXISTS Users_TEMP");
                    // The table created by DAL.CreateTable has none of the old indexes, so they
                    // are added again here.
                    CreateIndexes(db);
                }
            }
            if (Versao >= 148 && Versao < 152)
            {
                // The config flag becomes a literal "1" or "0" placed into the SQL, so every
                // existing row gets the same expireOnDateLimit value.
                String expire = ConfigNamesValues.Get<bool>(NameValues.ExpireVisitorsOnDateLimit) ? "1" : "0";
                if (DAL.IsMsSql)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE users ALTER COLUMN photoDeleted bit null; ");
                    DAL.ExecuteNonQuery2(db, "UPDATE Users SET canUseFacial = 1");
                    DAL.ExecuteNonQuery2(db, "UPDATE Users SET expireOnDateLimit = " + expire);
                }
                else if (DAL.IsMySql)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE users MODIFY COLUMN photoDeleted bool null; ");
                    DAL.ExecuteNonQuery2(db, "UPDATE Users SET canUseFacial = 1");
                    DAL.ExecuteNonQuery2(db, "UPDATE Users SET expireOnDateLimit = " + expire);
                }
                else
                {
                    // This rebuild copies photoDeleted and photoIdFaceState as well, because both
                    // columns exist at this version.
                    String columns = MigrationColumns + ", photoDeleted, photoIdFaceState";
                    DAL.ExecuteNonQuery2(db, "DROP TRIGGER IF EXISTS logs_AFTER_INSERT");
                    DAL.ExecuteNonQuery2(db, "DROP TRIGGER IF EXISTS logs_AFTER_UPDATE");
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE Users RENAME TO Users_TEMP_2");
                    String createSql = DAL.CreateTable<Users>(null);
                    DAL.ExecuteNonQuery2(db, createSql);
                    // The two trailing literals in the SELECT fill canUseFacial with 1 and
                    // expireOnDateLimit with the config value for every copied row.
                    DAL.ExecuteNonQuery2(db, "INSERT INTO Users (" + columns + ", canUseFacial, expireOnDateLimit)SELECT " + columns + ", 1, " + expire + " FROM Users_TEMP_2");
                    DAL.ExecuteNonQuery2(db, "DROP TABLE IF EXISTS Users_TEMP_2");
                    CreateIndexes(db);
                }
            }
            else if (Versao < 152)
            {
                // Because this is an else if, versions 148–151 skip it, since their branch above
                // already set both columns. Lower versions set the same two values with plain
                // UPDATEs.
                String expire = ConfigNamesValues.Get<bool>(NameValues.ExpireVisitorsOnDateLimit) ? "1" : "0";
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET canUseFacial = 1");
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET expireOnDateLimit = " + expire);
            }
            // Fills responsavelNome from the name of the user that idResponsavel points to, only
            // where it is still NULL, so existing names are kept. MySQL uses UPDATE with JOIN,
            // while the others use UPDATE … FROM a subquery over the same table.
            if (Versao < 156)
            {
                if (DAL.IsMySql)
                    DAL.ExecuteNonQuery2(db, "UPDATE Users u INNER JOIN Users u2 ON u.idResponsavel = u2.id SET u.responsavelNome = u2.name WHERE u.responsavelNome IS NULL");
                else
                    DAL.ExecuteNonQuery2(db, "UPDATE Users SET responsavelNome = u2.oName FROM (SELECT name AS oName, id AS respId FROM Users) AS u2 WHERE idResponsavel = u2.respId AND idResponsavel IS NOT NULL AND responsavelNome IS NULL");
            }
        }

        /// <summary>
        /// Older migration steps, each an independent if on Versao. A database at version 2
        /// therefore runs every step below in order, and one at version 131 or above runs none.
        /// </summary>
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            // Runs before the version 4 rebuild, so the copied rows already have idType 0 instead
            // of NULL.
            if (Versao < 3)
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET idType=0 WHERE idType IS NULL");
            if (Versao < 4)
            {
                // Rebuilds the table with a fixed column list. inativo is written as literal 0 for
                // every copied row, and columns not listed take their defaults.
                DAL.ExecuteNonQuery2(db, "ALTER TABLE Users RENAME TO Users_TEMP");
                String createSql = DAL.CreateTable<Users>(null);
                DAL.ExecuteNonQuery2(db, createSql);
                DAL.ExecuteNonQuery2(db, "INSERT INTO Users (id, name, registration, cpf, rg, phone, email, hash, salt, admin, endereco, bairro, cidade, cep, empresa, cargo, telefone, ramal, pai, mae, nascimento, sexo, estadoCivil, nacionalidade, naturalidade, idResponsavel, responsavelNome, idType, dateLimit, inativo, veiculo_marca, veiculo_modelo, veiculo_cor, veiculo_placa)" +
                                         "SELECT id, name, registration, cpf, rg, phone, email, hash, salt, admin, endereco, bairro, cidade, cep, empresa, cargo, telefone, ramal, pai, mae, nascimento, sexo, estadoCivil, nacionalidade, naturalidade, idResponsavel, responsavelNome, idType, dateLimit, 0 as inativo, veiculo_marca, veiculo_modelo, veiculo_cor, veiculo_placa FROM Users_TEMP");
                DAL.ExecuteNonQuery2(db, "DROP TABLE Users_TEMP");
            }
            if (Versao < 25)
                DAL.ExecuteNonQuery2(db, "UPDATE users SET contingency=0 WHERE contingency IS NULL");
            if (Versao < 35)
                DAL.ExecuteNonQuery2(db, "UPDATE users SET blackList = 0 WHERE blackList IS NULL");
            if (Versao < 67)
                DAL.AddIndex("users", "idType", false, db, 30);
            if (Versao < 89)
                DAL.ExecuteNonQuery2(db, "UPDATE users SET allowParkingSpotCompany = 0 WHERE idType = 1");
            if (Versao < 90)
                DAL.AddIndex("users", "contingency", false, db, 30);
            if (Versao < 105)
                DAL.ExecuteNonQuery2(db, "UPDATE users SET deleted = 0 where deleted IS NULL");
            // Backfills idDevice with the row's own id, the same rule SaveComplete uses when a new
            // user's id is not already taken as an idDevice.
            if (Versao < 109)
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET idDevice = id where idDevice IS NULL");
            if (Versao < 111)
            {
                // The "u" format gives a sortable local time ending in Z, and the Z is removed
                // before it is placed in the SQL. SetTimeOfRegistrationToNow then runs the same
                // UPDATE on its own null connection, and its IS NULL filter skips rows this
                // statement already filled.
                DAL.ExecuteNonQuery2(db, "UPDATE Users SET timeOfRegistration = '" + DateTime.Now.ToString("u").Replace("Z", "") + "' WHERE timeOfRegistration IS NULL");
                SetTimeOfRegistrationToNow();
            }
            if (Versao < 131)
                DAL.AddIndex("users", "idArea", false, db, 30);
        }

        public void CreateTable(string language, DbConnection db = null)
        {
        }

        /// <summary>
        /// Adds non-unique indexes on four columns. UpdateTable calls this after each table
        /// rebuild.
        /// </summary>
        public void CreateIndexes(DbConnection db = null)
        {
            DAL.AddIndex("users", "idType", false, db, 30);
            DAL.AddIndex("users", "contingency", false, db, 30);
            DAL.AddIndex("users", "idArea", false, db, 30);
            DAL.AddIndex("users", "userFacial", false, db, 30);
        }

        /// <summary>
        /// This base version ignores idUser and returns every device id, so each user is queued for
        /// all devices unless a derived class narrows the list.
        /// </summary>
        public virtual List<long> UserInDevices(long idUser)
        {
            return DAL.ToList<long>("SELECT id FROM Devices");
        }

        /// <summary>
        /// Queues one Syncs row per device returned by UserInDevices, copying the table id, status
        /// and pis of the incoming sync.
        /// </summary>
        public void Alloc(Syncs sync)
        {
            List<long> devices = UserInDevices(sync.idTable);
            // When no device is found, the message is written to both the Logger and the LogFile.
            // With an empty list the loop below queues nothing.
            if (devices == null || devices.Count == 0)
            {
                String msg = "O user com id " + sync.idTable.ToString() + " não serão sincronizado porque não foi encontrado um device que deva recebê-lo.";
                Logger.AddLog(msg);
                LogFile.Info(msg);
            }
            foreach (long idDev in devices)
            {
                Syncs.Save(new Syncs
                {
                    idDevice = idDev,
                    objTable = "Users",
                    idTable = sync.idTable,
                    Status = sync.Status,
                    pis = sync.pis,
                    dateChange = DateTime.Now,
                    info = "ALLOC NEW OK"
                });
            }
        }

        public virtual string SyncItem(Device dev)
        {
            return "";
        }

        /// <summary>
        /// The whole send is handled by hardware.SendUser, which gets this object, its id and
        /// status. idAtDevice is not used here, and the result and info text come from the hardware
        /// call.
        /// </summary>
        public bool Sync(long id, Nullable<long> idAtDevice, SyncStatus st, GenericHardware hardware, Nullable<long> pis, out string info)
        {
            return hardware.SendUser(this, id, st, pis, out info);
        }

        /// <summary>
        /// Adds an admin role row for this user's id and returns a tag for the sync info text.
        /// Non-admin users add nothing and return an empty string. id must be set.
        /// </summary>
        internal string SyncAdmin(List<User_Roles> userRole)
        {
            if (admin)
            {
                userRole.Add(new User_Roles { user_id = id.Value, RoleType = RoleTypes.RoleAdmin });
                return " (ADMIN)";
            }
            return "";
        }

        /// <summary>
        /// Works out the card changes for one device by comparing this user's cards with the
        /// device's cards for the same user id. cards must be set, for example by LoadComplete or
        /// BindComplete. Example: database cards 5 and 6, device cards 5 (same value) and 7, lAdd
        /// false. Card 5 is matched and left alone, card 6 is queued for adding, and card 7 is left
        /// over and queued for deletion.
        /// </summary>
        internal string SyncCards(List<DeviceCards> userCard, List<long> userCardDelete, DeviceCards[] devCards, bool lAdd)
        {
            String info = "";
            // Device cards of this user still unmatched. Every entry left after the first loop is
            // removed from the device.
            List<DeviceCards> remaining = devCards.Where(c => c.user_id == id.Value).ToList();
            foreach (Cards card in cards)
            {
                DeviceCards devCard = remaining.FirstOrDefault(c => c.id == card.id.Value);
                // With lAdd true every card is added and no device card is taken out of remaining,
                // so every existing device card of this user is also queued for deletion.
                if (devCard == null || lAdd)
                {
                    info += " +C" + card.number.ToString();
                    userCard.Add(card.ConvertDevice());
                }
                else
                {
                    // A matched card whose device value differs from NumberToDevice is replaced:
                    // the old device card is deleted by its device id and the current card is
                    // added.
                    if (devCard.value != card.NumberToDevice)
                    {
                        info += " -C" + devCard.value.ToString();
                        userCardDelete.Add(devCard.id);
                        info += " +C" + card.number.ToString();
                        userCard.Add(card.ConvertDevice());
                    }
                    // Only matched cards are removed from remaining, so a device card keeps its
                    // place on the deletion list unless a database card matched it.
                    remaining.Remove(devCard);
                }
            }
            foreach (DeviceCards oldCard in remaining)
            {
                info += " -C" + oldCard.value.ToString();
                userCardDelete.Add(oldCard.id);
            }
            return info;
        }

        /// <summary>
        /// Adds one group link per UserGroups entry, using idGroup, for this user's id. The info
        /// text lists the UserGroups row ids, not the group ids. Example: rows 3 and 4 give " G 3
        /// 4".
        /// </summary>
        internal string SyncGroups(List<User_Groups> userGroup, List<UserGroups> ugList)
        {
            String info = " G";
            foreach (UserGroups ug in ugList)
            {
                info += " " + ug.id.ToString();
                userGroup.Add(new User_Groups { user_id = id.Value, group_id = ug.idGroup });
            }
            return info;
        }

        public virtual bool HasCustonRule(List<long> deviceRules, DataRow[] dataRows)
        {
            return false;
        }

        public virtual string SyncRules(List<User_Access_Rules> userRoles, List<long> deviceRules)
        {
            return "";
        }

        /// <summary>
        /// Creates an instance of whatever type typeClass holds.
        /// </summary>
        public static Users New()
        {
            return Activator.CreateInstance(typeClass) as Users;
        }
        
        // Colunas da tabela

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public Nullable<Int64> id { get; set; }
        [Column(100)]
        public String name { get; set; }
        [Column]
        public String registration { get; set; }
        /// <summary>
        /// A pis of 0 counts as empty, and PisBelongsToAnotherUser skips the uniqueness check for
        /// it.
        /// </summary>
        [Column]
        public Int64 pis { get; set; }
        [Column]
        public Int64 senha { get; set; }
        [Column]
        public String barras { get; set; }
        [Column]
        public String cpf { get; set; }
        /// <summary>
        /// Used only in custom document mode, where cpf holds a free-form document upper-cased by
        /// NormalizeAndValidateCustomDocuments and cpfReal holds a digits-only CPF.
        /// </summary>
        [Column]
        public String cpfReal { get; set; }
        [Column]
        public String rg { get; set; }
        [Column]
        public String phone { get; set; }
        [Column(100)]
        public String email { get; set; }
        [Column(2000)]
        public String emailAcesso { get; set; }
        /// <summary>
        /// hash and salt are left out of data contract serialization. The password property is how
        /// they are set and cleared.
        /// </summary>
        [Column(100)]
        [IgnoreDataMember]
        public String hash { get; set; }
        [Column]
        [IgnoreDataMember]
        public String salt { get; set; }
        [Column]
        public Boolean admin { get; set; }
        [Column]
        public Boolean inativo { get; set; }
        [Column]
        public Boolean contingency { get; set; }
        [Column]
        public Boolean deleted { get; set; }
        /// <summary>
        /// Identifier sent to the device. ConvertDevice casts it to long, so it must be set before
        /// conversion. SaveComplete fills it in the database when it is null.
        /// </summary>
        [Column]
        public Nullable<Int64> idDevice { get; set; }
        /// <summary>
        /// Set by SaveComplete to the Unix time of the last photo change or removal.
        /// </summary>
        [Column]
        public Nullable<Int64> photoTimestamp { get; set; }
        [Column]
        public Nullable<int> photoIdFaceState { get; set; }
        [Column]
        public Nullable<bool> photoDeleted { get; set; }
        [Column]
        public bool canUseFacial { get; set; }

        public override string TAG
        {
            get
            {
                return name;
            }
        }



        [Column]
        public String endereco { get; set; }
        [Column]
        public String bairro { get; set; }
        [Column]
        public String cidade { get; set; }
        [Column]
        public String cep { get; set; }
        [Column]
        public String cargo { get; set; }
        [Column]
        public Nullable<DateTime> admissao { get; set; }
        [Column]
        public String telefone { get; set; }
        [Column]
        public String ramal { get; set; }
        [Column]
        public String pai { get; set; }
        [Column]
        public String mae { get; set; }
        [Column]
        public Nullable<DateTime> nascimento { get; set; }
        [Column]
        public String sexo { get; set; }
        [Column]
        public String estadoCivil { get; set; }
        [Column]
        public String nacionalidade { get; set; }
        [Column]
        public String naturalidade { get; set; }
        [Column]
        public Nullable<Int64> idResponsavel { get; set; }
        [Column(100)]
        public String responsavelNome { get; set; }
        [Column]
        public String veiculo_marca { get; set; }
        [Column]
        public String veiculo_modelo { get; set; }
        [Column]
        public String veiculo_cor { get; set; }
        [Column]
        public String veiculo_placa { get; set; }
        /// <summary>
        /// UserType casts this value to UserTypeID. Validate also compares it with the literal 1
        /// for visitor-company checks.
        /// </summary>
        [Column]
        public int idType { get; set; }
        [IgnoreDataMember]
        public UserTypeID UserType
        {
            get
            {
                return (UserTypeID)idType;
            }
        }
        [Column]
        public Nullable<DateTime> dateLimit { get; set; }
        [Column]
        public Boolean expireOnDateLimit { get; set; }
        [Column(100)]
        public String visitorCompany { get; set; }
        [Column]
        public Boolean blackList { get; set; }
        /// <summary>
        /// Read-only view of dateLimit in the short date and time ("g") pattern of the configured
        /// language. The setter discards input, and changes go through shelfLife.
        /// </summary>
        public String Validade
        {
            get
            {
                if (dateLimit == null)
                    return "";
                else
                    return ((DateTime)dateLimit).ToString("g", new CultureInfo(Config.Language));
            }
            set { }
        }
        /// <summary>
        /// Text form of the end date. Validate parses it into dateLimit, and an empty value clears
        /// the limit.
        /// </summary>
        public String shelfLife { get; set; }

        [Column]
        public Nullable<DateTime> dateStartLimit { get; set; }

       
        /// <summary>
        /// Same as Validade but for dateStartLimit. Input goes through shelfStartLife.
        /// </summary>
        public String Ativacao
        {
            get
            {
                if (dateStartLimit == null)
                    return "";
                else
                    return ((DateTime)dateStartLimit).ToString("g", new CultureInfo(Config.Language));
            }
            set { }
        }

        public String shelfStartLife { get; set; }

        /// <summary>
        /// Validate copies the current pis into this at the end of every successful validation.
        /// </summary>
        [Column(IsNull = true)]
        public Nullable<Int64> pisAnterior { get; set; }
        [Column(500, IsNull = true)]
        public String comments { get; set; }
        [Column(IsNull = true)]
        public Nullable<Boolean> allowParkingSpotCompany { get; set; }
        [Column]
        public Int64 idArea { get; set; }
        
        // Data do último log utilizado com o código desta usuária neste device.
        [Column(IsNull = true)]
        public Nullable<DateTime> dataLastLog { get; set; }
        [Column]
        public Nullable<DateTime> timeOfRegistration { get; set; }
        [Column]
        public String objectGuid { get; set; }

        /// <summary>
        /// Retorna o documento principal do usuário formatado para exibição.
        /// </summary>
        public String document
        {
            // RG takes priority: a user with both RG and CPF shows only the RG.
            get
            {
                if (!String.IsNullOrEmpty(rg))
                    return "RG: " + rg;
                else if (!String.IsNullOrEmpty(cpf))
                    return "CPF: " + cpf;
                else
                    return "";
            }
            set { }
        }

        /// <summary>
        /// Text inputs parsed by Validate into nascimento and admissao. Empty clears the date, and
        /// text that fails to parse keeps the previous date.
        /// </summary>
        public String bornDate { get; set; }
        public String admissionDate { get; set; }
        
        /// <summary>
        /// Short date ("d") in the configured language. The setter discards input, and changes go
        /// through bornDate.
        /// </summary>
        public String dtNascimento
        {
            get
            {
                if (nascimento == null)
                    return "";
                else
                    return ((DateTime)nascimento).ToString("d", new CultureInfo(Config.Language));
            }
            set { }
        }
        public String dtAdmissao
        {
            get
            {
                if (admissao == null)
                    return "";
                else
                    return ((DateTime)admissao).ToString("d", new CultureInfo(Config.Language));
            }
            set { }
        }

        /// <summary>
        /// EmitDefaultValue = false leaves null arrays out of the serialized output. These arrays
        /// are filled by LoadComplete and read by Validate and SaveComplete.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Cards[] cards { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String[] templates { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String[] templatesPanic { get; set; }
        /// <summary>
        /// Group ids passed to UserGroups.Set on save. For a visitor with a visited company,
        /// SaveComplete searches and copies this array, so it must not be null then.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Int64[] groups { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups[] groupsList { get; set; }
        
        /// <summary>
        /// Lista de grupos do usuário atual na tela
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public UserGroups[] userGroupsList { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Templates[] templatesList { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Templates[] templatesPanicList { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups[] availableGroupsVisitorsList { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups[] selectedGroupsVisitorsList { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Int64[] selectedIdGroupsVisitorsList { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups[] availableCompanies { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Groups selectedVisitedCompany { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Nullable<Int64> selectedIdVisitedCompany { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Users[] availableResponsibles { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Users selectedResponsible { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Nullable<Int64> selectedIdResponsible { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public String selectedNameResponsible { get; set; }

        public String[] templatesImages { get; set; }
        public String[] templatesPanicImages { get; set; }

        /// <summary>
        /// Process-wide cache of blacklisted user ids. LoadBlackList rebuilds it from the database,
        /// and SaveComplete adds or removes the saved user.
        /// </summary>
        public static long[] arrBlackList = new long[] { };
        /// <summary>
        /// Filled from a query that keeps, for each idDevice, only the row with the highest id, and
        /// only when that row is blacklisted.
        /// </summary>
        public static long[] arrBlackListIdDevice = new long[] { };

        /// <summary>
        /// Both arrays end up holding the results of the two queries below. They replace the arrays
        /// that were resized and cleared first.
        /// </summary>
        public static void LoadBlackList()
        {
            LogFile.Info("");
            var usersInBlackList = CountUsersBlackList(); //trecho para atualizar o array caso alguem tenha sido colocado na blacklist em modo online
            Array.Resize(ref arrBlackList, usersInBlackList);
            Array.Clear(arrBlackList, 0, arrBlackList.Length);
            Array.Resize(ref arrBlackListIdDevice, usersInBlackList);
            Array.Clear(arrBlackListIdDevice, 0, arrBlackListIdDevice.Length);
            arrBlackList = DAL.ToArray<long>(
                @"SELECT id from users where blackList = 1"
                );
            // Example: rows (id 10, idDevice 5, blacklisted) and (id 12, idDevice 5, not
            // blacklisted) give MAX(id) 12 for device 5. Row 12 fails the blacklist filter, so
            // device 5 adds nothing.
            arrBlackListIdDevice = DAL.ToArray<long>(
                @"SELECT u1.* FROM users u1
                INNER JOIN (SELECT idDevice, MAX(id) id FROM users GROUP BY idDevice) u2
                ON u1.idDevice = u2.idDevice AND u1.id = u2.id and u1.blacklist=1;"
                );
        }

        /// <summary>
        /// The getter never returns the hash, only a fixed string when a hash exists or an empty
        /// string otherwise.
        /// </summary>
        public String password
        {
            get
            {
                if (!String.IsNullOrEmpty(hash))
                    return "1026832"; //(decimal)1026832
                else
                    return "";
            }
            set
            {
                // Writing back the same fixed string the getter returns leaves hash and salt
                // unchanged.
                if (value == "1026832") //(decimal)1026832
                    return;
                // An empty value removes the password by clearing both hash and salt.
                if (value == "")
                {
                    hash = salt = "";
                }
                else
                {
                    // Device.GeneratePassword returns the hash and gives the salt through its out
                    // parameter, and both are stored together.
                    String tpSalt;
                    hash = Device.GeneratePassword(value, out tpSalt);
                    salt = tpSalt;
                }
            }
        }



        /// <summary>
        /// Decodes the base64 foto into a new Bitmap owned by the caller, who must dispose it. Text
        /// that is not valid base64 throws a FormatException.
        /// </summary>
        public Bitmap FotoImage
        {
            get
            {
                if (foto == null)
                    return null;
                byte[] bytes = Convert.FromBase64String(foto);
                Bitmap im = null;
                Bitmap imAux = null;
                // GDI+ needs the source stream for the whole life of a Bitmap built from it, so
                // the image is copied into a second Bitmap before the stream closes, and the first
                // one is then disposed.
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    im = new Bitmap(ms);
                    imAux = new Bitmap(im);
                }
                im.Dispose();
                return imAux;
            }
        }
        public Bitmap FotoImageDoc
        {
            get
            {
                if (fotoDoc == null)
                    return null;
                byte[] bytes = Convert.FromBase64String(fotoDoc);
                Bitmap im = null;
                Bitmap imAux = null;
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    im = new Bitmap(ms);
                    imAux = new Bitmap(im);
                }
                im.Dispose();
                return imAux;
            }
        }

        /// <summary>
        /// Base64 JPEG filled by LoadComplete. In SaveComplete, null leaves the stored photo
        /// untouched, "DELETE" removes it, and any other value is decoded and stored. fotoDoc
        /// follows the same rules.
        /// </summary>
        public String foto;
        public String fotoDoc;

        public override String ToString()
        {
            return name;
        }

        /// <summary>
        /// Builds the device-side user. A null idDevice makes the long cast throw.
        /// </summary>
        public User ConvertDevice()
        {
            // The password and salt are sent only when both are non-empty. Dates become seconds
            // since 1970-01-01 with no time zone change, and null becomes 0. Example: a dateLimit
            // of 1970-01-02 00:00 gives end_time 86400.
            return new User
            {
                id = (long)idDevice,
                name = name,
                registration = registration ?? "",
                password = (String.IsNullOrEmpty(hash) || String.IsNullOrEmpty(salt)) ? "" : hash,
                salt = (String.IsNullOrEmpty(hash) || String.IsNullOrEmpty(salt)) ? "" : salt,
                RoleType = admin ? RoleTypes.RoleAdmin : RoleTypes.RoleNormal,
                begin_time = dateStartLimit == null ? 0 : Util.GetInt(((DateTime)dateStartLimit).Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds, 0),
                end_time = dateLimit == null ? 0 : Util.GetInt(((DateTime)dateLimit).Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds, 0)
            };
        }

        /// <summary>
        /// Counts every row with blackList = 1, deleted or not. LoadBlackList calls this.
        /// </summary>
        public static int CountUsersBlackList()
        {
            return DAL.Count<Users>("blackList = 1");
        }

        /// <summary>
        /// Counts users that count toward the license: not inactive, not blacklisted, not deleted,
        /// and with no dateLimit or one later than now. Validate compares this with the licensed
        /// number.
        /// </summary>
        public static int CountUsers()
        {
           return DAL.Count<Users>("(inativo=0 OR inativo is null) \r\n                AND (blackList = 0 OR blackList is null)\r\n                AND (dateLimit is null OR dateLimit>@value1)\r\n                AND deleted=0",DateTime.Now);
        }

        /// <summary>
        /// Counts templates, not users, that belong to non-deleted, active contingency users.
        /// Validate checks this against the limit of 2000.
        /// </summary>
        public static int CountContigency()
        {
            return Util.GetInt(DAL.ExecuteScalar("SELECT Count(1) FROM Templates WHERE idUser IN (SELECT id FROM Users WHERE Contingency=1 AND Deleted = 0 AND (Inativo=0 or Inativo is null))"), 0);
        }

        /// <summary>
        /// Uses a null connection and only touches rows whose timeOfRegistration is still NULL.
        /// </summary>
        public static void SetTimeOfRegistrationToNow()
        {
            DAL.ExecuteNonQuery2(null, "UPDATE Users SET timeOfRegistration = '" + DateTime.Now.ToString("u").Replace("Z", "") + "' WHERE timeOfRegistration IS NULL");
        }

        public static int CountAllUsers()
        {
            return DAL.Count<Users>(true);
        }

        /// <summary>
        /// Verifica se o id de device já existe no banco de dados
        /// </summary>
        /// <param name="isNewUser">Verdadeiro se for um novo usuário e falso se não for novo</param>
        /// <returns></returns>
        public bool idDeviceAlreadyExists(bool isNewUser)
        {
            // Only deleted = 0 and inativo = 0 rows count, so an id held by a deleted or inactive
            // user can be reused. For an existing user the row's own id is excluded, so it does
            // not clash with itself.
            string sql = "SELECT id FROM Users " +
                         "WHERE deleted = 0 AND inativo = 0" +
                         " AND idDevice = " + idDevice.ToString();
            if (!isNewUser)
                sql += " AND id <> " + id.ToString();
            return Util.GetLong(DAL.ExecuteScalar(sql)) > 0;
        }

        /// <summary>
        /// Checks and prepares the user before it is saved, in a fixed order. License and document
        /// checks come first, then identity and uniqueness, visitor capacity, cards, date parsing,
        /// new id assignment and the contingency limit. Any exception is logged and thrown again.
        /// timeOfRegistration is reset to now on every call.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            try
            {
                bool isNewUser = id == null;
                timeOfRegistration = DateTime.Now;

                // A negative license count, including the -1 default, means no user is allowed.
                int licUserNumber = License.GetNumberOfItens(LicenseItens.NUMBER_OF_USERS, -1);
                if (licUserNumber < 0)
                {
                    throw new DALException(Localization.Translate("InvalidLicenseNoUsers"));
                }
                // Inactive existing users skip the limit. Example: with a license of 100 and 100
                // counted users, a new user gives 101 > 100 and is rejected, while editing an
                // active user compares 100 and passes.
                if (isNewUser || !this.inativo)
                {
                    if(CountUsers() + (isNewUser ? 1 : 0) > licUserNumber)
                        throw new DALException(Localization.TranslateArgs("MaxUsers",licUserNumber));
                }

                // Normalization runs before the duplicate checks, so they compare the cleaned
                // values.
                bool customDocumentMode = IsCustomDocumentMode();
                if (customDocumentMode)
                    NormalizeAndValidateCustomDocuments();
                if (String.IsNullOrEmpty(name) || name.Length > 100)
                    throw new DALException(Localization.Translate("InvalidUserName"));
                // An existing id of exactly 1000000 is refused outright.
                if (id == 1000000)
                    throw new DALException("O 'identificador' deste usuário não pode ser usado, crie um novo usuário, " +
                                           "e depois apague este");
                if (CpfBelongsToAnotherUser(customDocumentMode))
                    throw new DALException(Localization.Translate(customDocumentMode ? "RepeatedDocument" : "RepeatedCpf"));
                if (customDocumentMode && CpfRealBelongsToAnotherUser())
                    throw new DALException(Localization.Translate("RepeatedCpf"));
                if (RgBelongsToAnotherUser())
                    throw new DALException(Localization.Translate("InvalidRg"));
                if (PisBelongsToAnotherUser())
                    throw new DALException(Localization.Translate("RepeatedPis"));
                // The CPF rules here apply only to pt-BR outside custom document mode. Whether the
                // CPF is required depends on ForceCpfFillApplies, and checking its check digits
                // depends on the ValidateCPF setting.
                if (!customDocumentMode && String.IsNullOrEmpty(cpf) && Config.Language == "pt-BR" && ForceCpfFillApplies())
                    throw new DALException("Preenchimento do CPF obrigatório");
                if (!customDocumentMode && !String.IsNullOrEmpty(cpf) && !ValidarCPF(cpf) && Config.Language == "pt-BR" && ConfigNamesValues.Get<bool>(NameValues.ValidateCPF))
                    throw new DALException("CPF inválido");
                if (customDocumentMode && String.IsNullOrEmpty(cpf) && String.IsNullOrEmpty(cpfReal) && ForceCpfFillApplies())
                    throw new DALException(Localization.Translate("CpfOrDocumentRequired"));
                if (customDocumentMode && !String.IsNullOrEmpty(cpfReal) && ConfigNamesValues.Get<bool>(NameValues.ValidateCPF) && !ValidarCPF(cpfReal))
                    throw new DALException(Localization.Translate("InvalidCpfNumber"));
                // For visitors (idType 1) with a visited company that controls visitors, the count
                // covers non-deleted visitors in that group whose dateLimit is after now,
                // excluding this user when editing. Example: maxVisitors 5 with 5 such visitors
                // rejects the save.
                if (this.idType == 1 && this.selectedIdVisitedCompany != null && this.selectedIdVisitedCompany > 0)
                {
                    Groups visitedCompany = DAL.Load<Groups>((long)this.selectedIdVisitedCompany);
                    if (visitedCompany != null && visitedCompany.controlVisitors == true && visitedCompany.maxVisitors > 0)
                    {
                        // @value1, @value2 and @value3 take the three trailing arguments in order.
                        // The "AND u.id <> @value2" clause is added only for existing users.
                        if (Convert.ToInt32(DAL.ExecuteScalar(@" SELECT COUNT(1) FROM Users u 
                            INNER JOIN UserGroups ug ON u.id = ug.idUser 
                            WHERE u.deleted = 0 AND u.idType = 1 
                            AND ug.idGroup = @value1 
                            AND u.dateLimit > @value3 " + (isNewUser ? "" : " AND u.id <> @value2 "),
                            selectedIdVisitedCompany, id, DateTime.Now)) >= visitedCompany.maxVisitors)
                        {
                            throw new DALException(Localization.Translate("MaxVisitorsReached"));
                        }
                    }
                }
                // A null registration becomes an empty string before saving.
                if (registration == null)
                    registration = "";
                // A null idDevice skips the check, and SaveComplete assigns one later.
                if ((idDevice != null) && (idDeviceAlreadyExists(isNewUser)))
                    throw new DALException(Localization.TranslateArgs("IdAlreadyExists", idDevice.ToString()));
                // Each card must be non-zero and not repeated in the list, and it must not belong
                // to another non-deleted user.
                if (cards != null && cards.Length > 0)
                {
                    Int64 uid = Util.GetLong(id);
                    List<Int64> seek = new List<long>();
                    foreach (Cards crd in cards)
                    {
                        if (crd.number == 0)
                            throw new DALException(Localization.Translate("InvalidCardNumber"));
                        // seek holds converted numbers for hexadecimal cards, and each card's raw
                        // number is checked against it.
                        if (seek.Contains(crd.number))
                            throw new DALException(Localization.TranslateArgs("CardNumberTwice", crd.number));
                        // Hexadecimal cards are converted through GetCardNumberStr before the
                        // database search, so the stored number and the search use the same form.
                        Int64 num = crd.number;
                        if (crd.type == (int)CardTypes.Hexadecimal)
                            num = Util.GetLong(Cards.GetCardNumberStr(num));
                        seek.Add(num);
                        crd.numberStr = Cards.GetCardNumberStr(crd.number); //Hexa 
                        // Any card with this number owned by a different idUser is a conflict.
                        List<Cards> ret = DAL.List<Cards>("idUser <> " + uid.ToString() + " AND number = " + num.ToString());
                        if (ret.Count > 0)
                        {
                            List<Int64?> comp = new List<Int64?>();
                            foreach (Cards b in ret)
                            {
                                // A conflicting card owned by a deleted user is deleted right here
                                // as a side effect of validation. Only live owners make the save
                                // fail.
                                Users u = DAL.LoadWhere<Users>("id = " + b.idUser.ToString());
                                if (u.deleted)
                                {
                                    DAL.Delete<Cards>(b.id.Value, 0);
                                }
                                else
                                {
                                    comp.Add(u.id);
                                }
                            }
                            // Example: the number is held by users 7 (deleted) and 9. Card 7's row
                            // is deleted and the error ends with the card number and " [9]."
                            if (comp.Count > 0)
                            {
                                String cUss = String.Join(",", comp.Select(x => x.ToString()).ToArray());
                                throw new DALException(Localization.Translate("CardAlreadyExists") + crd.numberStr +
                                                       " [" + cUss + "].");
                            }
                        }
                    }
                }
                try
                {
                    // An empty shelfLife always clears dateLimit, so a caller must refill
                    // shelfLife to keep an existing limit.
                    if (String.IsNullOrEmpty(shelfLife))
                        dateLimit = null;
                    else
                    {
                        dateLimit =
                           DateTime.Parse(shelfLife,
                                          new CultureInfo(Config.Language));
                        // 86399 is 24 × 3600 − 1, so a date entered with no time (midnight)
                        // becomes 23:59:59 of the same day.
                        if (idType == (int)UserTypeID.Padrao)
                            dateLimit = ((DateTime)dateLimit).AddSeconds(86399);
                    }
                }
                catch (Exception)
                {
                    // If shelfLife fails to parse, a visitor gets a limit of now plus
                    // Config.VisitorTime hours and any other type gets no limit.
                    if (UserType == UserTypeID.Visitante)
                        dateLimit = DateTime.Now.AddHours(Config.VisitorTime);
                    else
                        dateLimit = null;
                }
                
                // If the start text fails to parse, the start limit is cleared.
                try
                {
                    if (String.IsNullOrEmpty(shelfStartLife))
                        dateStartLimit = null;
                    else
                        dateStartLimit =
                          DateTime.Parse(shelfStartLife, new CultureInfo(Config.Language));
                }
                catch (Exception)
                {
                    dateStartLimit = null;
                }

                // When both limits are set, the start must be strictly earlier than the end. Equal
                // values are rejected.
                if (dateStartLimit != null && dateLimit != null)
                {
                    if ((DateTime)dateStartLimit >= (DateTime)dateLimit)
                        throw new DALException(Localization.Translate("ErrorStartAndFinishDateLimit"));
                }
                  

                // The empty catch blocks mean unparseable birth or admission text keeps whatever
                // date the object already had.
                try
                {
                    if (String.IsNullOrEmpty(bornDate))
                        nascimento = null;
                    else
                        nascimento =
                            DateTime.Parse(bornDate, new CultureInfo(Config.Language));
                }
                catch (Exception)
                {
                }
                try
                {
                    if (String.IsNullOrEmpty(admissionDate))
                        admissao = null;
                    else
                        admissao =
                            DateTime.Parse(admissionDate, new CultureInfo(Config.Language));
                }
                catch (Exception)
                {
                }
                // A new user gets id -1000001 when the table's largest id is below 1000000. An
                // empty table also counts as below, since the empty MAX result is read as 0.
                if (isNewUser)
                {
                    if (Util.GetLong(DAL.ExecuteScalar("SELECT MAX(id) FROM Users"), 0) < 1000000)
                        id = -1000001;
                }

                // The check is at or above 2000. Example: 1995 existing contingency templates plus
                // 5 new ones equals 2000 and is rejected. The count may already include this
                // user's own stored templates.
                if (contingency && (templates != null) && (CountContigency() + templates.Length) >= 2000)
                {
                    throw new DALException("Número máximo de templates em contingência chegou no limite de 2000");
                }


                // Runs only after every check has passed.
                this.pisAnterior = this.pis;
            }
            catch (Exception ex)
            {
                LogFile.Warn("Erro ao validar registro de usuário: " + ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Verifica se usuários pode ser deletado
        /// </summary>
        /// <param name="id">id do usuário selecionado a ser deletado do banco</param>
        /// <param name="idOperator"></param>
        public virtual void CanDelete(long id, long idOperator)
        {
            // Despite its name, this deletes the user's dependents: card rows, both photos (saved
            // as null) and all templates. Errors are logged and thrown again.
            try
            {
                DAL.ExecuteNonQuery("DELETE FROM Cards WHERE idUser=" + id.ToString());
                Fotos.Save(id, null, Fotos.FotoTipo.USUARIO);
                Fotos.Save(id, null, Fotos.FotoTipo.DOCUMENTO);
                Templates.DeleteAll(id, idOperator);
            }
            catch (Exception ex)
            {
                LogFile.Warn("Erro ao remover usuário: " + ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Runs after the row is written and needs id to be set. It stores the related data and
        /// photos, then updates the blacklist cache. Errors are logged and thrown again.
        /// </summary>
        public virtual void SaveComplete(bool isPathUpdate, long idOperator)
        {
            try
            {
                timeOfRegistration = DateTime.Now;
                LogFile.Info("Save Complete: userId = " + id);
                Logger.AddLog("Save Complete: userId = " + id);
                // Hexadecimal cards are switched to the ASK type with the converted number before
                // Cards.SetForUser stores them.
                if (cards != null)
                    foreach (Cards c in cards)
                    {
                        if (c.type == (int)CardTypes.Hexadecimal)
                        {
                            c.type = (int)CardTypes.ASK;
                            c.number = Util.GetLong(Cards.GetCardNumberStr(c.number));
                        }
                    }
                // Only the database row gets the new idDevice. This object's idDevice stays null
                // after the call.
                if (idDevice == null)
                {
                    // If another row already uses this id as its idDevice, the user gets
                    // MAX(idDevice) + 1. Example: id 50 is taken and the largest idDevice is 80,
                    // so this user gets 81. Otherwise idDevice equals id.
                    if (Util.GetLong(DAL.ExecuteScalar("SELECT COUNT(1) FROM users WHERE idDevice = " + id.ToString())) > 0)
                    {
                        long iAux = Util.GetLong(DAL.ExecuteScalar("SELECT MAX(idDevice) FROM users"), 0);
                        DAL.ExecuteNonQuery("UPDATE Users SET idDevice = " + (++iAux).ToString() + " WHERE id = " + id.ToString());
                    }
                    else{
                        DAL.ExecuteNonQuery("UPDATE Users SET idDevice = id WHERE id = " + id.ToString());
                    }
                }
                // Cards, normal and panic templates, and groups are replaced by the arrays on this
                // object.
                Cards.SetForUser(id, idOperator, cards);
                Templates.Set(id.Value, idOperator, templates, false, templatesImages);
                Templates.Set(id.Value, idOperator, templatesPanic, true, templatesPanicImages);
                // The templates are sent only when the user is active.
                Templates.Send(id.Value, !inativo);
                UserGroups.Set(id, idOperator, groups);

               
                // For visitors with a visited company, groups are set again with the company added
                // if it is missing, and the company id is passed as an extra argument. Other users
                // repeat the plain call.
                if (idType == (int)UserTypeID.Visitante)
                {
                    if (selectedIdVisitedCompany != null && selectedIdVisitedCompany != 0)
                    {
                        if (Array.IndexOf(groups, selectedIdVisitedCompany) < 0)
                        {
                            long[] newGroups = new long[groups.Length + 1];
                            for (int i = 0; i < groups.Length; i++)
                            {
                                newGroups[i] = groups[i];
                            }
                            newGroups[groups.Length] = (long)selectedIdVisitedCompany;
                            UserGroups.Set(id, idOperator, newGroups, (long)selectedIdVisitedCompany);
                        }
                        else
                        {
                            UserGroups.Set(id, idOperator, groups, (long)selectedIdVisitedCompany);
                        }
                    }
                    else
                    {
                        UserGroups.Set(id, idOperator, groups);
                    }
                }
                else
                {
                    UserGroups.Set(id, idOperator, groups);
                }

                // fotoDoc "DELETE" removes the document photo. A photo that fails to decode or
                // save is logged and skipped, so the rest of the save continues.
                if (fotoDoc != null)
                {
                    if (fotoDoc == "DELETE")
                        Fotos.Save((long)id, null, Fotos.FotoTipo.DOCUMENTO);
                    else
                    {
                        try
                        { 
                            using (Bitmap b = FotoImageDoc)
                            {
                                Fotos.Save((long)id, b, Fotos.FotoTipo.DOCUMENTO);
                            }
                        }
                        catch (Exception e)
                        {
                            LogFile.Error(e, "");
                        }
                    }
                }
                // For the user photo, photoTimestamp is set to the current Unix time,
                // photoIdFaceState is cleared and photoDeleted records whether the photo was
                // removed. If storing the photo throws, those columns are not updated.
                if (foto != null)
                {
                    if (foto == "DELETE")
                    {
                        Fotos.Save((long)id, null, Fotos.FotoTipo.USUARIO);
                        DAL.ExecuteNonQuery2(null, $"UPDATE Users SET photoTimestamp = {Util.ConvertToUnixTimestamp(DateTime.Now)}, photoIdFaceState = NULL, photoDeleted = 1 WHERE id = {id};");
                    }
                    else
                    {
                        try
                        {
                            using (Bitmap b = FotoImage)
                            {
                                Fotos.Save((long)id, b, Fotos.FotoTipo.USUARIO);
                            }
                            DAL.ExecuteNonQuery2(null, $"UPDATE Users SET photoTimestamp = {Util.ConvertToUnixTimestamp(DateTime.Now)}, photoIdFaceState = NULL, photoDeleted = 0 WHERE id = {id};");
                        }
                        catch (Exception e)
                        {
                            LogFile.Error(e, "");
                        }
                    }
                }

                // Contingency users, or any save while Config.UseREP is on, trigger the
                // "contingency" sync task.
                if (contingency || Config.UseREP)
                {
                    SyncTask.Set("contingency");
                }

                // The static cache is updated in place so that it matches this user's blackList
                // flag without a full reload.
                int indexAux = Array.IndexOf(arrBlackList, (long)id);
                // If the user is marked as blacklisted
                if (blackList)
                {
                    // If the user isn't already on blacklist
                    if (indexAux == -1)
                    {
                        // Add the user(id) to the blacklisted users array
                        Array.Resize(ref arrBlackList, arrBlackList.Length + 1);
                        arrBlackList[arrBlackList.Length - 1] = (long)id;
                    }

                }
                else if (indexAux != -1)
                    arrBlackList = arrBlackList.Where(val => val != id).ToArray();
            }
            catch (Exception ex)
            {
                LogFile.Warn("Erro ao salvar informações adicionais de usuário: " + ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Level 0 loads cards, groups, templates, visitor lists and both photos. Level 1 loads
        /// only the visited company. Other levels load nothing. Errors are logged and thrown again.
        /// </summary>
        public virtual void LoadComplete(int level = 0)
        {
            try
            {
                if (this.id != null)
                {
                    if (level == 0)
                    {
                        
                        cards = Cards.GetUser(id);
                        // A null card list becomes an empty array. A card with no text number
                        // shows its numeric number as text.
                        cards = cards == null ? new Cards[0] : cards;
                        foreach (Cards c in cards)
                        {
                            if (c.numberStr == null || c.numberStr == "")
                                c.numberStr = Util.GetString(c.number);
                        }
                        // Both the group ids and the full group and UserGroups rows are loaded,
                        // and normal and panic templates are kept apart by the panic column.
                        groups = UserGroups.Get(id);
                        groupsList = DAL.Array<Groups>("id IN(SELECT idGroup FROM UserGroups WHERE idUser=" + id + ")");
                        userGroupsList = DAL.Array<UserGroups>("idUser=" + id);
                        templates = Templates.Get(id, false);
                        templatesPanic = Templates.Get(id, true);
                        templatesList  = DAL.Array<Templates>("idUser=" + id + " AND panic=0");
                        templatesPanicList = DAL.Array<Templates>("idUser=" + id + " AND panic=1");
                        // For visitors, this loads the Grupo-type groups, the company-type groups,
                        // and which of each the visitor belongs to.
                        if (idType == (int)UserTypeID.Visitante)
                        {
                            availableGroupsVisitorsList = DAL.Array<Groups>("idType = "+ (int)GroupType.Grupo);
                            selectedGroupsVisitorsList = DAL.Array<Groups>("idType = " + (int)GroupType.Grupo +
                                                                           " and id in (SELECT idGroup FROM UserGroups WHERE idUser=" +
                                                                           id + ")");
                            selectedIdGroupsVisitorsList = DAL.ToArray<Int64>("SELECT id FROM Groups WHERE idType = " + (int)GroupType.Grupo + " and id in (SELECT idGroup FROM UserGroups WHERE idUser=" + id + ")");
                            availableCompanies = DAL.Array<Groups>("idType = " + (int)GroupType.Empresas);
                            // If the visitor belongs to several companies, one of them is chosen
                            // as the visited company.
                            selectedVisitedCompany = DAL.LoadWhereLevel<Groups>(1, "idType = " + (int)GroupType.Empresas + " and id in (SELECT idGroup FROM UserGroups WHERE idUser=" + id + ")");
                            // 0 means no visited company. It is replaced when a company was found.
                            selectedIdVisitedCompany = 0;
                            if (selectedVisitedCompany != null)
                            {
                                selectedIdVisitedCompany = selectedVisitedCompany.id;
                            }
                            // A responsible list is built only when there is both a visited
                            // company and a stored responsible. Otherwise a query for id 0 is
                            // used.
                            if (selectedIdVisitedCompany != null && selectedIdVisitedCompany > 0)
                            {
                                if (this.idResponsavel != null && this.idResponsavel > 0)
                                {
                                    // The candidates are the user ids of non-deleted type-0 users
                                    // who are non-visitor members of the visited company.
                                    List<UserGroups> responsibles = DAL.List<UserGroups>(String.Format("id in (SELECT ug.Id FROM UserGroups ug INNER JOIN Users ON Users.Id = ug.idUser WHERE ug.idGroup = {0} and (ug.isVisitor = 0 or ug.isVisitor is null) AND Users.deleted=0 AND Users.IdType=0)", selectedIdVisitedCompany));
                                    // Builds an IN list such as "(3,8,11)". "()" means there are
                                    // no candidates.
                                    string inStr = "(";
                                    foreach (var lst in responsibles.Select((value, index) => new { index, value }))
                                    {
                                        inStr = inStr + lst.value.idUser;
                                        if (lst.index < responsibles.Count - 1)
                                            inStr += ",";
                                    }
                                    inStr += ")";
                                    // With no company members, every non-deleted standard user is
                                    // offered instead.
                                    if (inStr != "()")
                                        availableResponsibles = DAL.Array<Users>("idType = " + (int)UserTypeID.Padrao + " AND deleted = 0 AND id in " + inStr);
                                    else
                                        availableResponsibles = DAL.Array<Users>(@"idType = " + (int)UserTypeID.Padrao + " AND deleted = 0");
                                }
                                else
                                    availableResponsibles = DAL.Array<Users>("id = 0");
                            }
                            else
                            {
                                availableResponsibles = DAL.Array<Users>("id = 0");
                            }
                            selectedIdResponsible = 0;
                            selectedNameResponsible = null;
                            // Reads this user's own stored row again, so the matching below uses
                            // the database values of idResponsavel and responsavelNome.
                            selectedResponsible = DAL.Array<Users>("id = " + this.id).FirstOrDefault();
                            if (selectedResponsible != null)
                            {
                                // A match by id is tried first, then a match by name, where the id
                                // is looked up from the name. When neither matches, the stored id
                                // and name are shown unchanged and idResponsavel is not replaced.
                                if (availableResponsibles != null && availableResponsibles.Where(x => x.id == selectedResponsible.idResponsavel).Any())
                                {
                                    selectedIdResponsible = selectedResponsible.idResponsavel;
                                    selectedNameResponsible = (DAL.LoadWhere<Users>("id = @value1", selectedResponsible.idResponsavel))?.name;
                                    this.idResponsavel = selectedIdResponsible;
                                }
                                else if (availableResponsibles != null && availableResponsibles.Where(x => x.name == selectedResponsible.responsavelNome).Any())
                                {
                                    selectedNameResponsible = selectedResponsible.responsavelNome;
                                    selectedIdResponsible = (DAL.LoadWhere<Users>("name = @value1",
                                        selectedResponsible.responsavelNome))?.id;
                                    this.idResponsavel = selectedIdResponsible;
                                }
                                else
                                {
                                    selectedIdResponsible = selectedResponsible.idResponsavel;
                                    selectedNameResponsible = selectedResponsible.responsavelNome;
                                }
                            }
                        }
                    }
                    else if (level == 1)
                    {
                        selectedVisitedCompany = DAL.LoadWhereLevel<Groups>(1, "idType = " + (int)GroupType.Empresas + " and id in (SELECT idGroup FROM UserGroups WHERE idUser=" + id + ")");
                    }
                    
                }
                // Photos are loaded even when no related data was loaded, and each is turned into
                // base64 JPEG or null.
                if (level == 0)
                {
                    using (Bitmap im = Fotos.Load((long)this.id, Fotos.FotoTipo.USUARIO))
                    {
                        if (im == null)
                            this.foto = null;
                        else
                            this.foto = Util.ToBase64String(im, ImageFormat.Jpeg);
                    }
                    
                    using (Bitmap im = Fotos.Load((long)this.id, Fotos.FotoTipo.DOCUMENTO))
                    {
                        if (im == null)
                            this.fotoDoc = null;
                        else
                            this.fotoDoc = Util.ToBase64String(im, ImageFormat.Jpeg);
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.Warn("Erro ao carregar informações adicionais de usuário: " + ex.Message + " " + ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the idDevice of the row with this id.
        /// </summary>
        public static long GetIdDeviceFromId(long id)
        {
            return Util.GetLong(DAL.ExecuteScalar("SELECT idDevice FROM Users WHERE id = " + id));
        }

        /// <summary>
        /// When several rows share the idDevice, deleted ones included, the highest id is returned.
        /// </summary>
        public static long GetIdFromIdDevice(long idDevice)
        {
            return Util.GetLong(DAL.ExecuteScalar("SELECT max(id) FROM Users WHERE idDevice = " + idDevice));
        }

        /// <summary>
        /// Copies the row's columns, then reads the child rows from the "cards" and "templates"
        /// relations, which must exist in the row's DataSet.
        /// </summary>
        public void Bind(DataRow row)
        {
            DALobject.Bind(this, row);
            BindComplete(row);
        }

        public virtual void BindComplete(DataRow row)
        {
            cards = DAL.List<Cards>(row.GetChildRows("cards")).ToArray();
            templatesList = DAL.List<Templates>(row.GetChildRows("templates")).ToArray();
        }

        

        /// <summary>
        /// True when two or more non-deleted users share this RG, or when exactly one does and it
        /// is not this user. For a new user (null id) any match counts. An empty RG is never a
        /// conflict.
        /// </summary>
        private Boolean RgBelongsToAnotherUser()
        {
            if (!String.IsNullOrEmpty(rg))
            {
                List<Users> tp = DAL.List<Users>("rg = @value1 AND deleted = 0", null, 0, 0, rg);
                if (tp.Count == 0)
                    return false;
                else if (tp.Count == 1)
                    return tp.First().id == id ? false : true;
                else
                    return true;
            }
            return false;
        }

        private bool PisBelongsToAnotherUser()
        {
            if (pis != 0)
            {
                // PIS is compared as text, and deleted users are ignored.
                List<Users> tp = DAL.List<Users>(String.Format("pis = '{0}' AND deleted = 0", pis));
                if (tp.Count == 0)
                    return false;
                else if (tp.Count == 1)
                    return tp.First().id == id ? false : true;
                else
                    return true;
            }
            return false;
        }

        private Boolean CpfBelongsToAnotherUser(bool customDocumentMode)
        {
            if (!String.IsNullOrEmpty(cpf))
            {
                // In custom document mode the comparison ignores case, because the stored value is
                // upper-cased in SQL and compared with the upper-cased input.
                List<Users> tp = customDocumentMode
                    ? DAL.List<Users>("UPPER(cpf) = @value1 AND deleted = 0", null, 0, 0, cpf.ToUpperInvariant())
                    : DAL.List<Users>("cpf = @value1 AND deleted = 0", null, 0, 0, cpf);
                if (tp.Count == 0)
                    return false;
                else if (tp.Count == 1)
                    return tp.First().id == id ? false : true;
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as the RG check, applied to the digits-only cpfReal.
        /// </summary>
        private Boolean CpfRealBelongsToAnotherUser()
        {
            if (!String.IsNullOrEmpty(cpfReal))
            {
                List<Users> tp = DAL.List<Users>("cpfReal = @value1 AND deleted = 0", null, 0, 0, cpfReal);
                if (tp.Count == 0)
                    return false;
                else if (tp.Count == 1)
                    return tp.First().id == id ? false : true;
                else
                    return true;
            }
            return false;
        }

        private bool ForceCpfFillApplies()
        {
            int forceValue = ConfigNamesValues.Get<int>(NameValues.ForceCPFFill);
            // Example: setting 1 requires a CPF for idType 0 only, 2 for idType 1 only, 3 or more
            // for every type, and 0 for none of the types 0 and up.
            return (forceValue - 1 == idType) || forceValue > 2;
        }

        /// <summary>
        /// Custom mode needs all three conditions: pt-BR, a configured CPF label that is not blank
        /// and not "CPF" in any case, and a cpfReal column in the table.
        /// </summary>
        public static bool IsCustomDocumentMode()
        {
            if (Config.Language != "pt-BR")
                return false;

            string customLabel = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF);
            return !String.IsNullOrWhiteSpace(customLabel)
                && !String.Equals(customLabel.Trim(), "CPF", StringComparison.OrdinalIgnoreCase)
                && HasCpfRealColumn();
        }

        /// <summary>
        /// A zero-row query returns only the table's columns. Only a positive result is cached, so
        /// while the column is missing every call queries again.
        /// </summary>
        private static bool HasCpfRealColumn()
        {
            if (!cpfRealColumnExists)
            {
                var table = DAL.Select("SELECT * FROM Users WHERE 1 = 0");
                cpfRealColumnExists = table.Columns.Contains("cpfReal");
            }
            return cpfRealColumnExists;
        }

        /// <summary>
        /// Static, so the cached result is shared by all instances and lasts for the whole process.
        /// </summary>
        private static bool cpfRealColumnExists;

        /// <summary>
        /// Cleans both document fields in custom mode and rejects bad formats before the duplicate
        /// checks run.
        /// </summary>
        private void NormalizeAndValidateCustomDocuments()
        {
            if (String.IsNullOrWhiteSpace(cpfReal))
            {
                cpfReal = null;
            }
            else
            {
                // Dots, dashes and whitespace are stripped, so "123.456.789-01" becomes
                // "12345678901". What remains must be digits only.
                cpfReal = Regex.Replace(cpfReal, @"[.\-\s]", "");
                if (!Regex.IsMatch(cpfReal, @"^[0-9]+$"))
                    throw new DALException(Localization.Translate("InvalidCpfNumber"));
            }

            // The stored cpf is read only for existing users with a positive id. A new user
            // compares against null.
            string oldCpf = null;
            if (id.HasValue && id.Value > 0)
            {
                object oldValue = DAL.ExecuteScalar("SELECT cpf FROM Users WHERE id = @value1", id.Value);
                oldCpf = oldValue == null || oldValue is DBNull ? null : oldValue.ToString();
            }

            // cpf is cleaned and checked only when it differs from the stored value, so an
            // unchanged stored document is accepted as it is.
            if (!String.Equals(cpf ?? "", oldCpf ?? "", StringComparison.Ordinal))
            {
                if (String.IsNullOrWhiteSpace(cpf))
                {
                    cpf = null;
                }
                else
                {
                    // Trimmed and upper-cased, at most 50 characters, starting with a letter or
                    // digit and then letters, digits, spaces, dots, dashes or slashes. Example:
                    // "ab-12/3" becomes "AB-12/3" and passes.
                    cpf = cpf.Trim().ToUpperInvariant();
                    if (cpf.Length > 50 || !Regex.IsMatch(cpf, @"^[A-Z0-9][A-Z0-9 .\-/]*$"))
                        throw new DALException(Localization.Translate("InvalidDocument"));
                }
            }
        }

        /// <summary>
        /// Checks a CPF's two check digits after removing dots and dashes. Any other non-digit
        /// character makes int.Parse throw a FormatException.
        /// </summary>
        public static bool ValidarCPF(string vrCPF)
        {
            string valor = vrCPF.Replace(".", "").Replace("-", "");
            if (valor.Length != 11) return false;
            bool igual = true;
            for (int i = 1; i < 11 && igual; i++)
                if (valor[i] != valor[0]) igual = false;
            // Eleven repeated digits and "12345678909" are rejected even though their check digits
            // work out.
            if (igual || valor == "12345678909") return false;
            int[] numeros = new int[11];
            for (int i = 0; i < 11; i++)
                numeros[i] = int.Parse(
                  valor[i].ToString());
            // First check digit: weights 10 down to 2 over the first nine digits. Example:
            // 111.444.777-35 sums to 162, and 162 % 11 = 8, so the digit must be 11 − 8 = 3.
            int soma = 0;
            for (int i = 0; i < 9; i++)
                soma += (10 - i) * numeros[i];
            // A remainder of 0 or 1 requires a check digit of 0. Any other remainder requires 11
            // minus the remainder.
            int resultado = soma % 11;
            if (resultado == 1 || resultado == 0)
            {
                if (numeros[9] != 0) return false;
            }
            else if (numeros[9] != 11 - resultado) return false;
            // Second check digit: weights 11 down to 2 over the first ten digits. For the same
            // example the sum is 204, and 204 % 11 = 6, so the last digit must be 5, and the
            // number is valid.
            soma = 0;
            for (int i = 0; i < 10; i++)
                soma += (11 - i) * numeros[i];
            resultado = soma % 11;
            if (resultado == 1 || resultado == 0)
            {
                if (numeros[10] != 0) return false;
            }
            else if (numeros[10] != 11 - resultado) return false;
            return true;
        }

    }

}
