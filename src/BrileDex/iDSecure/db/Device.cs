/*
 * Keeps one stored access-control device: its connection settings, behaviour flags, camera and
 * stream parameters, and the values it mirrors from the hardware. Before a save, Validate checks
 * the license limit and uniqueness, and may read the serial from the hardware. The Hardware
 * property builds and caches a GenericHardware from this row, and Sync and SaveComplete use it to
 * configure the unit, send users, cards, templates and groups, and apply pending login or network
 * changes held in the new_* fields. LoadComplete and SaveComplete keep the related relay rows and
 * the logo photo in step with the record. All instances share two static tables: a per-device text
 * log and a cache from hardware id to row id. The version-keyed UpdateTable and AlterTable hooks
 * migrate older schemas and data.
 */
using BrileDex.Core;
using BrileDex.Core.Hardware;
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace BrileDex.iDSecure.db
{
    // Representa uma tabela de banco de dados
    [Table]
    public class Devices : DALobject, IDAL, IDALCheck, ISendSync, IDisposable
    {
        public static bool hasContingency = false;

        /// <summary>
        /// New() instantiates this type through Activator, so setting it to a subclass makes New()
        /// return that subclass. If it is set to a type not derived from Devices, the as-cast makes
        /// New() return null.
        /// </summary>
        public static Type typeClass = typeof(Devices);

        /// <summary>
        /// This is not a column. It holds base64 image text: LoadComplete fills it from the stored
        /// logo encoded as PNG. In SaveComplete the literal "DELETE" removes the stored logo, and
        /// any other non-null value is decoded through LogoImage.
        /// </summary>
        public string logo;

        /// <summary>
        /// Stays null until the row is inserted, and Validate reads null as a new record. AddLog,
        /// ClearLog, LoadComplete and SaveComplete read id.Value, so they need a saved row.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }
        [Column]
        public string host { get; set; }
        [Column]
        public int port { get; set; }
        [Column]
        public bool ssl { get; set; }
        [Column]
        public string user { get; set; }
        [Column]
        public string password { get; set; }

        [Column]
        public int model { get; set; }
        [Column]
        public bool beep { get; set; }
        /// <summary>
        /// Ten space-separated LED values, parsed and written by ledConfig.
        /// </summary>
        [Column]
        [IgnoreDataMember]
        public string leds { get; set; }
        /// <summary>
        /// Stores an iDBlockDirection member as an int. entranceSpinDirection exposes it as a
        /// lowercase name and catraConfig exposes it as the typed enum.
        /// </summary>
        [Column]
        [IgnoreDataMember]
        public int gatewayMode { get; set; }
        [Column]
        [IgnoreDataMember]
        public int operationMode { get; set; }
        [Column]
        public bool antiPassback { get; set; }
        [Column]
        public bool dailyReset { get; set; }
        [Column]
        public bool vehicleControl { get; set; }
        [Column]
        public int bellRelay { get; set; }
        [Column]
        public bool urn { get; set; }

        /// <summary>
        /// Validate may fill it from the hardware and requires it to be unique. LoadByDeviceID
        /// finds rows by matching it against a serial built from a numeric device id.
        /// </summary>
        [Column(20)]
        public string serial { get; set; }
        [Column(10)]
        public string versao { get; set; }
        [Column]
        public string camera { get; set; }
        [Column]
        public string impressora { get; set; }

        [Column]
        public DateTime? lastDate { get; set; }
        [Column(100)]
        public string status { get; set; }

        [Column]
        public bool panicCard { get; set; }

        [Column]
        public DateTime? dateLastLog { get; set; }
        [Column]
        public DateTime? dateLastOnline { get; set; }
        [Column]
        public bool isCurrentlyOnline { get; set; }

        [Column]
        public bool disableAntiPassback { get; set; }

        [Column]
        public bool disableUsb { get; set; }

        [Column]
        public bool keepUserImages { get; set; } = false; //Desativado como padrão

        [Column]
        public int ResetCount { get; set; }

        /// <summary>
        /// id do equipamento que é pai (entrada to visuina/wieltaler). Se nulo, é um concentrador padrão com suporte a mais equipamentos
        /// </summary>
        [Column]
        public long? parentDeviceId { get; set; }

        [Column]
        public long? entryChildDeviceId { get; set; }

        [Column]
        public int? maskDetectionEnabled { get; set; }

        [Column]
        public long? identificationDistance { get; set; }
        [Column]
        public long? ledIntensity { get; set; }
        [Column]
        public int? ledActivationThreshold { get; set; }
        [Column]
        public long? sameFaceDetectionInterval { get; set; }
        [Column]
        public bool? limitIdentificationArea { get; set; }
        [Column]
        public bool? strictLiveness { get; set; }
        [Column]
        public bool? vehicleDetection { get; set; }
        [Column]
        public int? rtspPort { get; set; }
        [Column]
        public string rtspUsername { get; set; }
        [Column]
        public string rtspPassword { get; set; }
        [Column]
        public int? rtspCamera { get; set; }
        [Column]
        public int? onvifPort { get; set; }
        [Column]
        public int? rtspVideoWidth { get; set; }
        [Column]
        public int? rtspVideoHeight { get; set; }
        [Column]
        public string rtspCodec { get; set; }

        [Column]
        public int inputMode { get; set; } //  0 = none/automatic, 1 = entrada, 2 = saida

        [Column]
        public int? idfaceCount { get; set; } // 0 = none, 1..4 = com idface, null = sem idface

        [Column]
        public bool? idfacePrimaryEntry { get; set; }

        [Column]
        public bool? hasBio { get; set; }

        [Column]
        public long idLastLogContingency { get; set; }

        [Column(20)]
        public string language { get; set; } //"pt-br", "en-us", "es-es"

        [Column(IsNull = true)]
        public int? lastNsr { get; set; }

        [Column]
        [IgnoreDataMember]
        public int operationModeVisitor { get; set; }

        [Column(IsNull = true)]
        public long? idIdentificationMode { get; set; }

        [Column(IsNull = true)]
        public int? coluna1 { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IdentificationModes[] availableIdentificationModes { get; set; }

        /// <summary>
        /// The tag used for this object is its display name.
        /// </summary>
        public override string TAG { get { return name; } }

        /// <summary>
        /// The getter lowercases the enum name. The setter parses without regard to case, so any
        /// casing of a member name works, an unknown name throws from Enum.Parse, and a numeric
        /// string is taken as the raw value. A stored number with no enum member comes back as its
        /// digits, for example 7 reads as "7".
        /// </summary>
        public string entranceSpinDirection
        {
            get
            {
                return ((iDBlockDirection)gatewayMode).ToString().ToLower();
            }
            set
            {
                gatewayMode = (int)Enum.Parse(typeof(iDBlockDirection), value, true);
            }
        }
        /// <summary>
        /// Same name and int mapping as entranceSpinDirection, applied to operationMode through
        /// iDBlockOperationMode.
        /// </summary>
        public string spinReleaseConfig
        {
            get
            {
                return ((iDBlockOperationMode)operationMode).ToString().ToLower();
            }
            set
            {
                operationMode = (int)Enum.Parse(typeof(iDBlockOperationMode), value, true);
            }
        }
        /// <summary>
        /// Same mapping as spinReleaseConfig, applied to the separate visitor mode column.
        /// </summary>
        public string spinReleaseConfigVisitor
        {
            get
            {
                return ((iDBlockOperationMode)operationModeVisitor).ToString().ToLower();
            }
            set
            {
                operationModeVisitor = (int)Enum.Parse(typeof(iDBlockOperationMode), value, true);
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public DeviceRelays[] readers { get; set; }

        /// <summary>
        /// Worked out from serial on every read. The empty setter makes any incoming value be
        /// dropped, for example during deserialization.
        /// </summary>
        public string DeviceModel { get { return Device.GetDeviceNameDescription(serial); } set { } }

        public string URL
        {
            get
            {
                if (ssl) return "https://" + host + ((port == 443) ? "" : ":" + port);
                else return "http://" + host + ((port == 80) ? "" : ":" + port);
            }
            set
            {
            }
        }

        /// <summary>
        /// Builds a new snapshot on every read, so changing the returned object does not change
        /// this row.
        /// </summary>
        [IgnoreDataMember]
        public ConfigCatra catraConfig
        {
            get
            {
                ConfigCatra cfg = new ConfigCatra();
                cfg.AntiPassback = antiPassback;
                cfg.DailyReset = dailyReset;
                cfg.GatewayMode = (iDBlockDirection)gatewayMode;
                cfg.OperationMode = (iDBlockOperationMode)operationMode;
                return cfg;
            }
        }

        /// <summary>
        /// The getter splits on single spaces and needs at least ten pieces, otherwise it returns
        /// null. A null leds becomes one empty piece, so it also returns null, and pieces past the
        /// tenth are ignored. The setter writes all ten fields in the same order and uses "3" when
        /// state is null. A null component formats as empty text, which leaves two spaces in a row,
        /// but Split keeps empty entries, so positions survive a round trip.
        /// </summary>
        public ConfigValues ledConfig
        {
            get
            {
                string[] myleds = (leds == null) ? "".Split(' ') : leds.Split(' ');
                if (myleds.Length > 9)
                {
                    ConfigValues cc = new ConfigValues(false, false);
                    cc.led_rgb = new LedsColors();
                    cc.led_rgb.state = myleds[0];
                    cc.led_rgb.solid_red = myleds[1];
                    cc.led_rgb.solid_green = myleds[2];
                    cc.led_rgb.solid_blue = myleds[3];
                    cc.led_rgb.transition_start_red = myleds[4];
                    cc.led_rgb.transition_start_green = myleds[5];
                    cc.led_rgb.transition_start_blue = myleds[6];
                    cc.led_rgb.transition_end_red = myleds[7];
                    cc.led_rgb.transition_end_green = myleds[8];
                    cc.led_rgb.transition_end_blue = myleds[9];
                    return cc;
                }
                return null;
            }
            set
            {
                // A null config or a null led_rgb clears the stored text to empty, which the
                // getter then reads back as null.
                if (value == null || value.led_rgb == null)
                    leds = "";
                else
                    leds = string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8} {9}",
                        value.led_rgb.state ?? "3",
                        value.led_rgb.solid_red,
                        value.led_rgb.solid_green,
                        value.led_rgb.solid_blue,
                        value.led_rgb.transition_start_red,
                        value.led_rgb.transition_start_green,
                        value.led_rgb.transition_start_blue,
                        value.led_rgb.transition_end_red,
                        value.led_rgb.transition_end_green,
                        value.led_rgb.transition_end_blue
                        );
            }
        }

        /// <summary>
        /// These properties are not columns. They carry pending changes that SaveComplete sends to
        /// the device. Credentials are used only when both new_user and new_password are non-empty,
        /// and network settings only when new_host is non-empty and new_port is above zero.
        /// </summary>
        public string new_host { get; set; }
        public int new_port { get; set; }
        public bool new_ssl { get; set; }
        public string new_netmask { get; set; }
        public string new_gateway { get; set; }
        public string new_user { get; set; }
        public string new_password { get; set; }

        /// <summary>
        /// Decodes logo each time it is read, so text that is not base64 throws FormatException.
        /// The caller owns the returned bitmap and must dispose it.
        /// </summary>
        public Bitmap LogoImage
        {
            get
            {
                if (logo == null) return null;
                byte[] arrImgByte = Convert.FromBase64String(logo);
                Bitmap bmp1 = null;
                Bitmap bmp2 = null;

                using (MemoryStream ms = new MemoryStream(arrImgByte))
                {
                    bmp1 = new Bitmap(ms);
                    // The copy is made while the stream is still open. A bitmap created from a
                    // stream depends on that stream, but the copy stays valid after the using
                    // block closes it.
                    bmp2 = new Bitmap(bmp1);
                }
                bmp1.Dispose();
                return bmp2;
            }
        }

        [IgnoreDataMember]
        public DeviceModels Modelo { get { return (DeviceModels)model; } }

        /// <summary>
        /// For model 17 the answer depends only on idfaceCount being exactly 0: null or 1..4 give
        /// false. Every other model is decided by Device.IsiDBlock from the model enum.
        /// </summary>
        public bool IsiDBlock()
        {
            if (model == 17)
            {
                return idfaceCount == 0;
            }
            return Device.IsiDBlock(Modelo);
        }

        /// <summary>
        /// Usado em impl. de API
        /// </summary>
        public Device CreateDeviceAcesso(string motivo)
        {
            // Logs the row's identity and the given reason, then returns the hardware instance.
            // The result is null when the hardware is not a Device.
            Logger.AddLogDetail(String.Format("{0} {1} {2} {3} {4}", id, name, host, serial, motivo));

            return Hardware.Instance as Device;
        }

        /// <summary>
        /// Built once, on first access, from the field values at that moment. Later edits to host,
        /// port or credentials do not rebuild it. Dispose() releases it.
        /// </summary>
        private GenericHardware CurrentHardware;
        public GenericHardware Hardware
        {
            get
            {
                return CurrentHardware ?? (CurrentHardware = GenericHardware.From(this));
            }
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Counts only rows without a parent, so child devices do not use a licensed terminal slot.
        /// </summary>
        private long CountDevices()
        {
            return Util.GetInt(DAL.ExecuteScalar("SELECT count(1) FROM devices WHERE parentDeviceId is null"));
        }

        public virtual void Validate(DbConnection db = null)
        {
            // urn is forced to false on every validation, whatever the caller set.
            urn = false;
            string where = "";
            // On update, every uniqueness query below leaves out this row, so a record does not
            // clash with itself.
            if (id != null) where = " AND id<>" + id;

            // A missing license item gives -1, which is rejected right away. A count of 0 still
            // allows updates but blocks any new top-level device.
            int maxLicensedNumberOfDevices = License.GetNumberOfItens(LicenseItens.NUMBER_OF_TERMINALS, -1);
            if(maxLicensedNumberOfDevices < 0)
                 throw new DALException("Licença inválida, sem equipamentos autorizados");

            // Only new top-level devices are checked. For example, with 5 licensed and 5
            // parentless rows already stored, a sixth one throws.
            if (id == null && parentDeviceId == null && CountDevices() >= maxLicensedNumberOfDevices)
            {
                throw new DALException("A licença atual não permite o cadastro de mais equipamentos.");
            }

            if (DAL.Count<Devices>("host=@value1 and port=@value2" + where, host, port) > 0)
            {
                throw new DALException(Localization.Translate("DeviceIpPortAlreadyExists"));
            }
            if (DAL.Count<Devices>("name=@value1" + where, name) > 0)
            {
                throw new DALException(Localization.Translate("DeviceNameAlreadyExists"));
            }

            try
            {
                // Reading the serial contacts the hardware. Any failure is swallowed so that an
                // unreachable device can still be saved with its serial unchanged.
                if (Hardware != null && !String.IsNullOrEmpty(host) && port > 0)
                {
                    // A new record takes the hardware serial when its own is null or empty. An
                    // existing record takes it only when its own is null, so an empty string is
                    // kept.
                    if ((id == null || id == 0) && String.IsNullOrEmpty(serial))
                        serial = Hardware.Serial;
                    else if (id > 0 && serial == null && Hardware.Serial != null)
                        serial = Hardware.Serial;
                }
            }
            catch (Exception) { }

            // Checked after the hardware fill, so a serial reported by the device is also tested
            // for duplicates.
            if (!String.IsNullOrEmpty(serial) && DAL.Count<Devices>("serial=@value1" + where, serial) > 0)
            {
                throw new DALException(Localization.Translate("DeviceSerialAlreadyExists"));
            }
            // Rows saved without a language get the configured default.
            if (language == null) language = Config.DeviceLanguage;
        }

        /// <summary>
        /// Cache from hardware device id to row id, shared by all instances. Nothing here removes
        /// entries, and only successful lookups are added.
        /// </summary>
        private static SortedList<long, long> myIDs = new SortedList<long, long>();

        /// <summary>
        /// Returns 0 when no row matches or the row's id is null; the exception from id.Value is
        /// swallowed. If Add throws because the key is already there, myid has already been
        /// assigned, so the found id is still returned.
        /// </summary>
        public static long GetMyDeviceID(long deviceID)
        {
            long myid;
            if (myIDs.TryGetValue(deviceID, out myid))
                return myid;

            Devices dev = LoadByDeviceID(deviceID);
            if (dev != null)
            {
                try
                {
                    myid = dev.id.Value;
                    myIDs.Add(deviceID, myid);
                }
                catch (Exception) { }
            }
            return myid;
        }

        /// <summary>
        /// One in-memory text log per row id, shared by all instances. It keeps growing until Sync
        /// clears it with ClearLog.
        /// </summary>
        private static readonly SortedDictionary<long, StringBuilder> log = new SortedDictionary<long, StringBuilder>();

        public static string GetLog(long idDevice)
        {
            StringBuilder sb;
            // Reading here is not locked. Only the Add in AddLog and the Remove in ClearLog are.
            if (log.TryGetValue(idDevice, out sb))
                return sb.ToString();

            // Placeholder text for a device that has no log yet.
            return "(não existe)";
        }

        public void AddLog(string cInfo, bool lGeral = false)
        {
            try
            {
                StringBuilder sb;
                if (!log.TryGetValue(this.id.Value, out sb))
                {
                    // The first entry creates the buffer with a header line naming the device and
                    // its host.
                    sb = new StringBuilder("DEVICE LOG " + this.name + ": " + this.host);
                    lock (log) log.Add(this.id.Value, sb);
                }
                // Each entry starts a new line with a millisecond time, for example
                // "\r\n14:03:07.125 text".
                var cText = String.Format("\r\n{0:HH:mm:ss.fff} {1}", DateTime.Now, cInfo);
                lock (sb) sb.Append(cText);

                // With lGeral set, the entry also goes to the log file and the general logger. The
                // device-log copy has no "SEND" prefix; the file and general-log copies do.
                if (lGeral)
                {
                    LogFile.Info("SEND " + this.name + ": " + cInfo);
                    Logger.AddLog("SEND " + this.name + ": " + cInfo);
                }
            }
            catch (Exception) { }
        }

        private void ClearLog()
        {
            lock (log) log.Remove(id.Value);
        }

        /// <summary>
        /// Writes the formatted exception to the general log under "ERRO" and the device name, then
        /// adds it to this device's own log.
        /// </summary>
        internal void AddLog(Exception ex)
        {
            string cErro = Logger.ExceptionToString(ex);
            Logger.AddLog("ERRO " + name + ": " + cErro);
            AddLog(cErro);
        }

        /// <summary>
        /// Builds the expected serial from the numeric id. For ids above the threshold it matches
        /// with LIKE on the first five characters and everything from index 7 on, with "%/" between
        /// them. For example, a built serial "aaaaaXXbbb" gives the pattern "aaaaa%/bbb". These
        /// Substring calls throw if the built serial has fewer than seven characters.
        /// </summary>
        public static Devices LoadByDeviceID(long device_id)
        {
            string cSerial = Util.SerialByDeviceID(device_id);
            if (device_id > 268435456)
            {
                string begin = cSerial.Substring(0, 5);
                string end = cSerial.Substring(7);
                return DAL.LoadWhere<Devices>("Serial LIKE @value1", begin + "%/" + end);
            }
            return DAL.LoadBy<Devices>("Serial", cSerial);
        }

        /// <summary>
        /// sync.idTable is this device's row id. A pending delete removes every Syncs row for the
        /// device and marks the sync as done. Insert and update both become a pending update bound
        /// to the device. Any other status is only logged.
        /// </summary>
        public void Alloc(Syncs sync)
        {
            if(sync.Status == SyncStatus.PendingDelete)
            {
                Syncs.ExecuteNonQuery("DELETE FROM Syncs WHERE idDevice=" + sync.idTable);
                sync.Status = SyncStatus.SuccessDelete;
                return;
            }
            else if (sync.Status == SyncStatus.PendingUpdate || sync.Status == SyncStatus.PendingInsert)
            {
                sync.idDevice = sync.idTable;
                sync.info = "ALLOC OK";
                sync.Status = SyncStatus.PendingUpdate;
            } else
            {
                Logger.AddLog("Device Alloc Status Invalido: " + sync.Status);
            }
        }

        /// <summary>
        /// Each run starts with an empty device log. It reports progress at 1 and then 100, and
        /// returns true only when configuration worked and SendAllData sent something. Any
        /// exception ends up in cInfo and the device log instead of being thrown. The hardware is
        /// disposed after both the success path and the caught failures.
        /// </summary>
        public bool Sync(long idLoad, long? idAtDevice, SyncStatus st, GenericHardware hardware, long? pis, out string cInfo)
        {
            bool lRetorno = false;
            try
            {
                ClearLog();

                UtilNotify.Set(name, name + ": Configurando Equipamento", 1);

                // Sending happens only after Configure succeeds. A false result skips sending and
                // reports the firmware version to the log.
                if (Hardware.Configure())
                {
                    Logger.AddLog("Vai enviar os dados completos (SendAllData) para o equipamento " + id);
                    lRetorno = SendAllData();
                    cInfo = "OK";
                    AddLog("FULL " + name + ": Concluído");
                }
                else
                {
                    cInfo = "Erro ao configurar";
                    Logger.AddLog("ERRO ao configurar o equipamento, verifique a versão do firmware: " + versao);
                }
            }
            catch (Exception ex)
            {
                cInfo = ex.Message;
                AddLog(new Exception("FULL " + name + " ERRO!\r\n" + cInfo, ex));
            }
            Hardware.Dispose();

            UtilNotify.Set(name, name + ": Concluído", 100);
            return lRetorno;
        }

        /// <summary>
        /// One batch query fills tables 0..3 with users, cards, templates and user groups, in that
        /// order. SendAllUser reads that DataSet. With no users it logs and returns false, and
        /// nothing is deleted or sent.
        /// </summary>
        protected virtual bool SendAllData()
        {
            string cSQL = @"SELECT * FROM Users;
SELECT * FROM Cards;
SELECT * FROM Templates;
SELECT * FROM UserGroups;";

            DataSet ds = DAL.Fill(cSQL);
            if(ds.Tables[0].Rows.Count == 0)
            {
                AddLog("FULL " + name + ": Não há usuários a enviar para o equipamento");
                return false;
            }
            // Clears the pending user syncs for this device first, because the full send below
            // replaces them.
            Syncs.ExecuteNonQuery("DELETE FROM Syncs WHERE objTable='Users' AND idDevice=" + id);

            var dev1 = Hardware.Instance;

            Device dev = dev1 as Device;
            // Groups are sent only when the hardware is a Device. Each one is created when missing
            // and then linked to access rule 1; that link runs through Try.
            if (dev != null)
            {
                UtilNotify.Set(name, name + ": Configurando Grupos", 4);

                foreach (var group in DAL.List<Groups>(null, null, 0, 0))
                {
                    // envia o grupo, se ainda não existir
                    dev.LoadOrSet<BrileDex.iDAccess.Groups>(group.id.Value, group.ConvertDevice());

                    // envia autorização para o grupo
                    dev.Try(() => dev.Set(new Group_Access_Rules()
                    {
                        access_rule_id = 1,
                        group_id = group.id.Value
                    }));
                }
            }

            Hardware.SendAllUser(ds);

            return true;
        }

        /// <summary>
        /// Versions are thresholds, so an older schema runs every step above it. For example,
        /// Versao 100 remaps models and also resets the USB and image flags on all rows.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 113) {
                updateDevicesModels(db);
            }
            if (Versao < 168)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Devices SET disableUsb = 0, keepUserImages = 1");
            }
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            // Runs on every call, whatever the version, and removes relay rows whose device no
            // longer exists.
            DAL.TryExecute("DELETE FROM DeviceRelays WHERE NOT idDevice IN (SELECT id FROM Devices)");

            if (Versao < 7 && !DAL.IsSQLite)
            {
                DAL.ExecuteNonQuery2(db, "ALTER TABLE devices CHANGE COLUMN serial serial VARCHAR(15) NULL DEFAULT NULL");
            }

            if (Versao < 18)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Devices SET ResetCount=0 WHERE ResetCount IS NULL");
            }

            if (Versao < 23)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Devices SET language = @value1 WHERE language IS NULL",
                    Config.DeviceLanguage);
            }

            if (Versao < 51)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Devices SET operationModeVisitor = operationMode");
            }

            if (Versao < 53)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Devices SET idIdentificationMode = 1");
            }

            if (Versao < 86)
            {
                if (DAL.IsMsSql)
                {
                    DAL.ExecuteNonQuery2(db, "alter table devices alter column serial varchar(20)");
                }
                if (DAL.IsMySql)
                {
                    DAL.ExecuteNonQuery2(db, "alter table devices modify serial varchar(20)");
                }
                // SQLite cannot change a column in place, so the table is rebuilt. Nulls are
                // filled first, the old table is renamed, the table is recreated from the current
                // class, the listed columns are copied, and the old table is dropped. Columns
                // missing from the list start with the new table's defaults.
                if (DAL.IsSQLite)
                {
                    // These three columns then carry 0 instead of NULL into the rebuilt table.
                    DAL.ExecuteNonQuery2(db, "UPDATE Devices SET panicCard=0 WHERE panicCard is NULL");
                    DAL.ExecuteNonQuery2(db, "UPDATE Devices SET idLastLogContingency=0 WHERE idLastLogContingency is NULL");
                    DAL.ExecuteNonQuery2(db, "update devices set vehicleControl = 0 where vehicleControl is null");
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE devices RENAME TO devices_TEMP");
                    string cSQL = DAL.CreateTable<Devices>(null);
                    DAL.ExecuteNonQuery2(db, cSQL);
                    DAL.ExecuteNonQuery2(db, "INSERT INTO devices (id, panicCard, idLastLogContingency, name, host, port, ssl, user, password, model, beep, leds, gatewayMode, operationMode, antiPassback, dailyReset, bellRelay, urn, serial, versao, lastDate, status, camera, ResetCount, language, vehicleControl, lastNsr, operationModeVisitor, idIdentificationMode) SELECT id, panicCard, idLastLogContingency, name, host, port, ssl, user, password, model, beep, leds, gatewayMode, operationMode, antiPassback, dailyReset, bellRelay, urn, serial, versao, lastDate, status, camera, ResetCount, language, vehicleControl, lastNsr, operationModeVisitor, idIdentificationMode FROM devices_TEMP");
                    DAL.ExecuteNonQuery2(db, "DROP TABLE devices_TEMP");
                    CreateIndexes(db);
                }
            }
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // não faz nada, caso seja implementado, não esquecer de compatibilizar em DALSyncMan !!!
            return;

        }

        public void CreateIndexes(DbConnection db = null)
        {
            // não faz nada, caso seja implementado, não esquecer de compatibilizar em DALSyncMan !!!
            return;
        }

        /// <summary>
        /// The order matters, because each statement sees the earlier results. Targets move
        /// downward, so no row is remapped twice. For example, 4→6 runs after 6→11, so an old 4
        /// ends as 6, and 1→4 runs last, after 4 has already been moved.
        /// </summary>
        private static void updateDevicesModels(DbConnection db = null)
        {
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 13 WHERE model = 8;");//UPDATE XIP
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 12 WHERE model = 7;");//UPDATE XSPASS
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 11 WHERE model = 6;");//UPDATE XSDUO
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 10 WHERE model = 5;");//UPDATE XMVISITA
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 6 WHERE model = 4;");//UPDATE WIEGAND
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 5 WHERE model = 3;");//UPDATE BIOKEY
            DAL.ExecuteNonQuery2(db, "UPDATE devices SET model = 4 WHERE model = 1;");//UPDATE CATRACA
        }

        public static Devices New()
        {
            return Activator.CreateInstance(typeClass) as Devices;
        }
        /// <summary>
        /// Once lReWrite is set it is never reset, so any later call on this instance returns at
        /// once. Relay rows are stored with 4 slots for XSPANEL and 2 for every other model.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (lReWrite) return;

            int nrDispo;
            if (Modelo == DeviceModels.XSPANEL)
            {
                nrDispo = 4;
            }
            else
            {
                nrDispo = 2;
            }
            DeviceRelays.Set(id, idOperator, readers, nrDispo);

            // The device is changed before the local fields, so they change only when the hardware
            // is a Device. lReWrite is set either way, so the row is saved again.
            if (!String.IsNullOrEmpty(new_user) && !String.IsNullOrEmpty(new_password))
            {
                Device dev = Hardware.Instance as Device;
                if (dev != null)
                {
                    dev.Connect();
                    dev.SetLogin(new_user, new_password);
                    user = new_user;
                    password = new_password;
                }
                lReWrite = true;
            }

            // New network settings are applied the same way. The old host and port are replaced
            // only after SetNetwork returns.
            if (!String.IsNullOrEmpty(new_host) && new_port > 0)
            {
                Device dev = Hardware.Instance as Device;
                if (dev != null)
                {
                    dev.Connect();
                    dev.SetNetwork(new_host, new_port, new_ssl, new_netmask, new_gateway);

                    host = new_host;
                    port = new_port;
                    ssl = new_ssl;
                }
                lReWrite = true;
            }

            // "DELETE" clears the stored logo. Any other non-null value is decoded through
            // LogoImage, which throws if it is not base64.
            if (logo != null)
            {
                if (logo == "DELETE")
                {
                    Fotos.Save(id.Value, null, Fotos.FotoTipo.LOGO);
                }
                else
                    Fotos.Save(id.Value, LogoImage, Fotos.FotoTipo.LOGO);
            }

            // Saves this row again so that applied credentials or addresses are stored, then
            // queues the integration task.
            if (lReWrite)
            {
                DAL.Save(this, idOperator, false, false);
                SyncTask.Set("integration");
            }

            return;
        }
        /// <summary>
        /// First points the device's monitor at an empty host on port 0. A failure there is logged
        /// only as a warning, so the delete goes on. The id parameter, not this.id, is used for the
        /// relay cleanup and the logo removal.
        /// </summary>
        public void CanDelete(long id, long idOperator)
        {
            try
            {
                (Hardware.Instance as Device)?.SetConfiguration(new ConfigValues(new ConfigMonitor()
                {
                    hostname = "",
                    port = "0",
                    request_timeout = "100",
                    path = ""
                }));
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, System.Diagnostics.EventLogEntryType.Warning);
            }

            // foreign keys at sqlserver deletes everything
            if (DAL.IsSQLite)
                DAL.ExecuteNonQuery("DELETE FROM DeviceRelays WHERE idDevice=" + id);

            Fotos.Save(id, null, Fotos.FotoTipo.LOGO);
        }
        public void LoadComplete(int level = 0)
        {
            // When no relay rows are stored, defaults are made: 1 for an iDBlock, 4 for XSPANEL
            // and 2 otherwise. The iDBlock test comes first, so it wins over the model check.
            readers = DeviceRelays.Get(id);
            if (readers.Length == 0)
            {
                // retorna os valores default, caso seja um iD-BLOCK
                if (IsiDBlock())
                {
                    readers = new DeviceRelays[] { DeviceRelays.Default(id.Value, 1) };
                }
                else if(Modelo == DeviceModels.XSPANEL)
                {
                    readers = new DeviceRelays[] {
                        DeviceRelays.Default(id.Value, 1),
                        DeviceRelays.Default(id.Value, 2),
                        DeviceRelays.Default(id.Value, 3),
                        DeviceRelays.Default(id.Value, 4)
                    };
                }
                else
                {
                    readers = new DeviceRelays[] {
                        DeviceRelays.Default(id.Value, 1),
                        DeviceRelays.Default(id.Value, 2)
                    };
                }
            }

            // The loaded bitmap is disposed after being encoded to PNG base64. A missing logo
            // leaves logo null.
            using (var bitmap = Fotos.Load(id.Value, Fotos.FotoTipo.LOGO))
            {
                if (bitmap == null)
                {
                    logo = null;
                }
                else
                {
                    logo = Util.ToBase64String(bitmap, ImageFormat.Png);
                }
            }
            availableIdentificationModes = DAL.Array<IdentificationModes>(null, null);
        }

        public static bool HasIdFace()
        {
            // True when at least one row is model 15, or model 17 with a positive idfaceCount.
            long[] rs = DAL.ToArray<long>("SELECT DISTINCT id FROM Devices WHERE model=15 OR (model=17 AND idfaceCount IS NOT NULL AND idfaceCount > 0)");
            return rs != null && rs.Length != 0;
        }

        /// <summary>
        /// Set by SaveComplete when credentials or network settings were applied, and then blocks
        /// further SaveComplete runs on this instance.
        /// </summary>
        bool lReWrite = false;


        /// <summary>
        /// Releases only the cached hardware, and only if it was ever created.
        /// </summary>
        public void Dispose()
        {
            if(CurrentHardware!=null)
                CurrentHardware.Dispose();
        }       

        /// <summary>
        /// The operator is taken from the current token. If that fails, the insert is still
        /// registered with operator 0 and the error is logged.
        /// </summary>
        public void SyncInsert(long id)
        {
            try
            {
                long idOperator = ServerJWT.Check(null, Permission.NotAvailable, 0);
                SyncTask.Register<Devices>(id, SyncStatus.PendingInsert, idOperator, "Device Insert", this);
            }
            catch (Exception ex)
            {
                SyncTask.Register<Devices>(id, SyncStatus.PendingInsert, 0, "Device Insert - Fallback", this);
                Logger.AddLog("Erro ao obter operador para sincronização: " + ex.Message);
            }
        }

        /// <summary>
        /// Same fallback as SyncInsert, registering a pending update.
        /// </summary>
        public void SyncUpdate(long id)
        {
            try
            {
                long idOperator = ServerJWT.Check(null, Permission.NotAvailable, 0);
                SyncTask.Register<Devices>(id, SyncStatus.PendingUpdate, idOperator, "Device Update - Beep Config", this);
            }
            catch (Exception ex)
            {
                SyncTask.Register<Devices>(id, SyncStatus.PendingUpdate, 0, "Device Update - Fallback", this);
                Logger.AddLog("Erro ao obter operador para sincronização: " + ex.Message);
            }
        }

        /// <summary>
        /// Same fallback as SyncInsert, registering a pending delete. Alloc then handles it by
        /// clearing this device's Syncs rows.
        /// </summary>
        public void SyncDelete(long id)
        {
            try
            {
                long idOperator = ServerJWT.Check(null, Permission.NotAvailable, 0);
                SyncTask.Register<Devices>(id, SyncStatus.PendingDelete, idOperator, "Device Delete", this);
            }
            catch (Exception ex)
            {
                SyncTask.Register<Devices>(id, SyncStatus.PendingDelete, 0, "Device Delete - Fallback", this);
                Logger.AddLog("Erro ao obter operador para sincronização: " + ex.Message);
            }
        }
    }


}
