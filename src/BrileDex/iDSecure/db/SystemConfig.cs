/*
 * Holds a snapshot of the application settings, built by the static Load. Most values come from
 * the ConfigNamesValues key store, the database connection values come from Config.Values, and the
 * language comes from Config.Language. Load fills in defaults for zero or empty values and writes
 * one of them back, decrypts the SMTP password through Decrypt, and parses the card print settings
 * from JSON. It stores the two card photos as Base64 JPEG text, which the FotoImageFrente and
 * FotoImageVerso properties turn back into bitmaps. Any failure outside the print-settings block
 * makes Load return null instead of a partly filled object.
 */
using System;
using System.Text;
using BrileDex.Core.Printer.Card;
using BrileDex.Core.Tools;
using Newtonsoft.Json;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.Models.Domain;
using BrileDex.iDSecure.Tools;
using Parameters = BrileDex.iDSecure.Tools.Parameters;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BrileDex.Core.DB.ChangeLogs;
using System.Security.Cryptography;

namespace BrileDex.iDSecure.db
{
    public class SystemConfig
    {
        /// <summary>
        /// Decodes fotoFrente from Base64 and builds a new Bitmap on each read; the caller owns it
        /// and should dispose it. A null fotoFrente gives null, and malformed Base64 throws
        /// FormatException.
        /// </summary>
        public System.Drawing.Bitmap FotoImageFrente
        {
            get
            {
                if (this.fotoFrente == null)
                    return null;

                byte[] stringBytes = Convert.FromBase64String(this.fotoFrente);

                Bitmap image = null;
                Bitmap file = null;
                using (MemoryStream imageStream = new MemoryStream(stringBytes))
                {

                    image = new Bitmap(imageStream);
                    // The copy detaches the pixels from imageStream: GDI+ needs the source stream
                    // open for the whole life of a Bitmap created from it, so returning image
                    // itself would break once the using block closes the stream. The first Bitmap
                    // is disposed right after.
                    file = new Bitmap(image);
                    
                }
                image.Dispose();
                return file;

            }

        }

        /// <summary>
        /// Uses the same decode-and-copy steps as FotoImageFrente, applied to fotoVerso.
        /// </summary>
        public System.Drawing.Bitmap FotoImageVerso
        {
            get
            {
                if (this.fotoVerso == null)
                    return null;

                byte[] stringBytes = Convert.FromBase64String(this.fotoVerso);

                Bitmap image = null;
                Bitmap file = null;
                using (MemoryStream imageStream = new MemoryStream(stringBytes))
                {

                    image = new Bitmap(imageStream);
                    file = new Bitmap(image);

                }
                image.Dispose();
                return file;

            }

        }

        /// <summary>
        /// These hold raw integer codes: Load copies cardTech from CardTechnology and cardType from
        /// CardLayout without a range check.
        /// </summary>
        public int cardTech;

        public int cardType;

        public int visitorTime;

        public long idDefaultGroup;

        public bool defaultContingency;

        public bool defaultUserFacial;

        public bool defaultVisitorFacial;

        public int numberOfDaysAllowedForADE;

        public int numberOfHoursAllowedForADE;

        public bool resetADECount;

        /// <summary>
        /// Taken from Config.Language, not from the NameValues store.
        /// </summary>
        public string language;

        /// <summary>
        /// Load sets this to the int of a DbTypes member and sets databaseTypeName to the matching
        /// text "MySQL", "MSSQL" or "SQLite".
        /// </summary>
        public int databaseType;
        
        public string databaseTypeName;

        /// <summary>
        /// databaseServer, databaseName, databaseUser and databasePort are copied as text from
        /// Config.Values without checks.
        /// </summary>
        public string databaseServer;
        
        public bool dbMSSql2008;
        
        public string databaseName;

        public string databaseUser;
                
        /// <summary>
        /// Filled from the dbEncryptedPassword parameter as stored; Load does not pass it through
        /// Decrypt.
        /// </summary>
        public string databasePassword;

        public string databasePort;

        /// <summary>
        /// Load never assigns createSchema, so a loaded snapshot holds false.
        /// </summary>
        public bool createSchema;

        /// <summary>
        /// After Load, none of these four retention values is 0, because a stored 0 becomes 15;
        /// negative values are kept as they are.
        /// </summary>
        public int logsLogLifeTime;

        public int logsJpgLifeTime;

        public int backupLifeTime;

        public int emailAccessBackupLifeTime;

        /// <summary>
        /// Load never leaves this at 0: a stored 0 becomes 1 and is written back to the store.
        /// </summary>
        public int verificationMode;

        public string EmployerName;

        public int EmployerDocumentType;

        public string EmployerDocumentNumber;

        public string EmployerDocumentNumberStr;

        public string EmployerAddress;

        /// <summary>
        /// Stored as a long, so leading zeros of the number are not kept.
        /// </summary>
        public long EmployerResponsibleCpf;

        public string smtpServer;

        public int smtpPort;

        public string smtpUser;

        /// <summary>
        /// Holds the plaintext that Decrypt produces from the stored SmtpPassword value.
        /// </summary>
        public string smtpPassword;

        public bool smtpEnableSsl;

        public string smtpFromEmail;

        public string smtpFromName;

        /// <summary>
        /// Stays null when reading or parsing the print settings fails; cardDefaultSettings is then
        /// null as well.
        /// </summary>
        public CardSettings cardSettings;

        public CardDefaultSettings cardDefaultSettings;

        public int numberOfDaysAllowedForParking;

        public bool enableParkingControl;

        public int hourDailyBackup;

        public bool dailyBackup;

        public bool isChangeValue;

        //TraducaoCPF
        public string TraducaoCPF;

        /// <summary>
        /// Like TraducaoCPF, this falls back to a translated text when the stored value is null or
        /// empty.
        /// </summary>
        public string TraducaoCNPJ;

        public bool FirstLogin;

        public bool ShowTablesDevices;
        public bool ShowTablesAreas;

        public bool ADEControl;

        public bool OccupancyControl;

        public bool ValidateCPF;

        public int ForceCPFFill;

        /// <summary>
        /// Load assigns neither masterPassword nor confirmMasterPassword.
        /// </summary>
        public string masterPassword;

        public string confirmMasterPassword;

        /// <summary>
        /// Hold the card photos as Base64 JPEG text, or null when no image was loaded.
        /// </summary>
        public string fotoFrente;
        public string fotoVerso;

        public string QRcodeEmailTitle;
        public string QRcodeEmailBody;
        public string QRcodeEmailSignature;
        public bool EnableExceptionModes;
        public bool RandomInspectActivateRelay;
        public bool EncryptSqlServer;
        public bool AllowVehicleWithoutUser;

        public bool PasswordHasNumbers;

        public bool PasswordHasNonAlphanumeric;

        public bool PasswordHasUppercase;

        public bool PasswordHasLowercase;

        public bool PasswordHasMinimum;

        public int PasswordMinimumLength;

        public bool ShowOpenDoorAtMonitor;

        public bool SendContingencyImages;

        public bool ShowPeriodicAlarmEmails;

        public bool dashboardShowPeopleCount;

        public bool dashboardShowVisitorCount;

        public bool dashboardShowBiometryCount;

        public bool dashboardShowCardCount;

        public bool dashboardShowFaceCount;

        public bool dashboardShowBiometryInContingency;

        public bool dashboardShowAccessRulesCount;

        public bool dashboardShowAccessCount;

        public bool DeviceNTPEnabled;

        public int DeviceNTPOffset;

        public string DeviceNTPServer1;

        public string DeviceNTPServer2;

        public bool MonitoringShowCPF;
        public bool MonitoringHighlightDenied;
        public bool MonitoringHighlightNotIdentified;

        public bool CreditControl;

        public bool MonetaryValueForCredit;

        public bool ManualAuthorization;

        public bool AllowAccessMessages;

        public int AllowAccessMessagesPeriod;

        public bool ReEntryLockAllowConfig;

        public bool EscortAllowConfig;

        public bool DisableAccessMethodsAllowConfig;

        public bool UseCpfToIdentifyUser;

        public bool TwoWayAuthConfig;

        public bool RandomInspect;

        public int RandomInspectLockedPeriod;

        public bool FreeTextScreenVisitors;

        public bool ExpireVisitorsCards;

        public bool ExpireVisitorsOnDateLimit;

        public bool AddReportSignature;

        public int shortIntervalToIgnore;

        public bool VisitanteEsconderEmpresaDoVisitante;

        public bool VisitanteEsconderGrupoDeVisitantes;

        public bool VisitanteEsconderObservacoes;

        public bool VisitanteEsconderTelefone;

        public bool VisitanteEsconderListaNegra;

        public bool VisitanteEsconderEmpresaAVisitar;

        public bool VisitanteEsconderQuantidadeVisitantesPresentes;

        public bool VisitanteEsconderContatoResponsavel;

        public bool VisitanteEsconderCartaoSelecaoEquipamento;

        public bool VisitanteEsconderCartaoCadastro;

        public bool VisitanteEsconderBiometriaCadastro;

        public bool VisitanteEsconderImpressoes;

        public bool VisitanteEsconderDataLimite;

        public bool ImportUserEnabled;

        public int ImportUserPeriod;

        public bool ActiveDirectoryEnabled;

        public string ActiveDirectoryDomain;

        public string ActiveDirectoryUsername;

        public string ActiveDirectoryPassword;

        public bool UseIdBio;

        /// <summary>
        /// After Load, none of the six rounding values is 0, because a stored 0 is replaced by 1.
        /// </summary>
        public int ArredondamentoHorasTrabalhadas;

        public int ArredondamentoHorasExtras;

        public int ArredondamentoHorasAtrasos;

        public int ArredondamentoHorasSaidaAntecipada;

        public int ArredondamentoHorasAusencia;

        public int ArredondamentoHorasAfastamento;

        /// <summary>
        /// Enum.Parse turns key into a NameValues member. It is case-sensitive and also accepts a
        /// numeric string such as "3". An unknown name throws ArgumentException and null throws
        /// ArgumentNullException. The setting is always read as a string.
        /// </summary>
        public static string LoadValueOfKey(string key)
        {
            return ConfigNamesValues.Get<string>((NameValues)Enum.Parse(typeof(NameValues), key));
        }

        /// <summary>
        /// Builds a new snapshot on each call by reading every setting in turn. Stored values are
        /// used as they are, except for the defaults and fallbacks applied below. Any exception
        /// outside the print-settings block is logged and makes Load return null, so callers must
        /// expect null.
        /// </summary>
        public static SystemConfig Load()
        {
            try
            {
                SystemConfig system = new SystemConfig();

                system.cardTech = ConfigNamesValues.Get<int>(NameValues.CardTechnology);

                system.cardType = ConfigNamesValues.Get<int>(NameValues.CardLayout);

                system.visitorTime = ConfigNamesValues.Get<int>(NameValues.VisitorTime);

                system.idDefaultGroup = ConfigNamesValues.Get<long>(NameValues.DefaultGroup);
                
                system.defaultContingency = ConfigNamesValues.Get<bool>(NameValues.DefaultContingency);

                system.defaultUserFacial = ConfigNamesValues.Get<bool>(NameValues.DefaultUserFacial);

                system.defaultVisitorFacial = ConfigNamesValues.Get<bool>(NameValues.DefaultVisitorFacial);

                system.logsLogLifeTime = ConfigNamesValues.Get<int>(NameValues.LogsLogLifeTime);

                // A stored 0 counts as unset: 0 becomes 15 and 30 stays 30. The same rule is
                // applied to the next three lifetimes.
                if (system.logsLogLifeTime == 0)
                    system.logsLogLifeTime = 15;

                system.logsJpgLifeTime = ConfigNamesValues.Get<int>(NameValues.LogsJpgLifeTime);

                if (system.logsJpgLifeTime == 0)
                    system.logsJpgLifeTime = 15;

                system.backupLifeTime = ConfigNamesValues.Get<int>(NameValues.BackupLifeTime);

                if (system.backupLifeTime == 0)
                    system.backupLifeTime = 15;

                system.emailAccessBackupLifeTime = ConfigNamesValues.Get<int>(NameValues.EmailAccessBackupLifeTime);

                if (system.emailAccessBackupLifeTime == 0)
                    system.emailAccessBackupLifeTime = 15;

                system.resetADECount = ConfigNamesValues.Get<bool>(NameValues.ResetADECount);

                system.numberOfDaysAllowedForADE = ConfigNamesValues.Get<int>(NameValues.NumberOfDaysAllowedForADE);
                system.numberOfHoursAllowedForADE = ConfigNamesValues.Get<int>(NameValues.NumberOfHoursAllowedForADE);
                system.ADEControl = ConfigNamesValues.Get<bool>(NameValues.ADEControl);
                system.EnableExceptionModes = ConfigNamesValues.Get<bool>(NameValues.EnableExceptionModes);

                //idioma
                system.language = Config.Language;

                system.OccupancyControl = ConfigNamesValues.Get<bool>(NameValues.OccupancyControl);
                system.AllowVehicleWithoutUser = ConfigNamesValues.Get<bool>(NameValues.AllowVehicleWithoutUser);
                system.ShowOpenDoorAtMonitor = ConfigNamesValues.Get<bool>(NameValues.ShowOpenDoorAtMonitor);

                system.SendContingencyImages = ConfigNamesValues.Get<bool>(NameValues.SendContingencyImages);

                system.ShowPeriodicAlarmEmails = ConfigNamesValues.Get<bool>(NameValues.ShowPeriodicAlarmEmails);

                system.EncryptSqlServer = ConfigNamesValues.Get<bool>(NameValues.EncryptSqlServer);

                //Banco

                string dbType = Config.Values[Parameters.dbType, "sqlite"];

                // The text is compared in upper case, so "mysql" or "MySql" select MySQL, and
                // "mssql" or "Ms-Sql" select SQL Server. Any other text falls through to SQLite.
                if (dbType.ToUpper() == "MYSQL")
                {
                    system.databaseType = (int)DbTypes.MYSQL;
                    system.databaseTypeName = "MySQL";
                }
                else if (dbType.ToUpper() == "MSSQL" || dbType.ToUpper() == "MS-SQL")
                {
                    system.databaseType = (int)DbTypes.SQLSERVER;
                    system.databaseTypeName = "MSSQL";
                }
                else
                {
                    system.databaseType = (int)DbTypes.SQLITE;
                    system.databaseTypeName = "SQLite";
                }

                // Convert.ToBoolean accepts "True" or "False" in any casing. Other text throws
                // FormatException, which reaches the outer catch and makes Load return null.
                system.dbMSSql2008 = System.Convert.ToBoolean(Config.Values[Parameters.dbMSSql2008, "False"]);
                system.databaseServer = Config.Values[Parameters.dbServer];
                system.databaseName = Config.Values[Parameters.dbSchema];
                system.databaseUser = Config.Values[Parameters.dbUser];
                system.databasePassword = Config.Values[Parameters.dbEncryptedPassword];
                system.databasePort = Config.Values[Parameters.dbPort];

                //Banco

                system.verificationMode = ConfigNamesValues.Get<int>(NameValues.VerificationMode);

                // A 0 is replaced by 1 in the snapshot and saved through ConfigNamesValues.Set, so
                // the next Load reads 1 directly.
                if (system.verificationMode == 0)
                {
                    system.verificationMode = 1;
                    ConfigNamesValues.Set(NameValues.VerificationMode, 1, 0);
                }

                // EmployerDocumentNumber and EmployerDocumentNumberStr are read from separate
                // keys; Load does not derive one from the other.
                system.EmployerName = ConfigNamesValues.Get<string>(NameValues.EmployerName);
                system.EmployerDocumentType = ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType);
                system.EmployerDocumentNumber = ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumber);
                system.EmployerDocumentNumberStr = ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr);
                system.EmployerAddress = ConfigNamesValues.Get<string>(NameValues.EmployerAddress);
                system.EmployerResponsibleCpf = ConfigNamesValues.Get<long>(NameValues.EmployerResponsibleCpf);
                system.smtpFromEmail = ConfigNamesValues.Get<string>(NameValues.SmtpFromEmail);
                system.smtpFromName = ConfigNamesValues.Get<string>(NameValues.SmtpFromName);
                system.smtpEnableSsl = ConfigNamesValues.Get<bool>(NameValues.SmtpEnableSsl);
                system.smtpPort = ConfigNamesValues.Get<int>(NameValues.SmtpPort);
                system.smtpServer = ConfigNamesValues.Get<string>(NameValues.SmtpServer);
                system.smtpUser = ConfigNamesValues.Get<string>(NameValues.SmtpUser);
                // Decrypt returns null or empty input unchanged. A corrupt value throws, and the
                // whole Load then returns null.
                system.smtpPassword = Decrypt(ConfigNamesValues.Get<string>(NameValues.SmtpPassword));
                system.hourDailyBackup = ConfigNamesValues.Get<int>(NameValues.HourDailyBackup);
                system.dailyBackup = ConfigNamesValues.Get<bool>(NameValues.DailyBackup);
                system.isChangeValue = ConfigNamesValues.Get<bool>(NameValues.IsChangeValue);

                //TraducaoCPF
                system.TraducaoCPF = ConfigNamesValues.Get<String>(NameValues.TraducaoCPF);
                system.QRcodeEmailTitle = ConfigNamesValues.Get<String>(NameValues.QRcodeEmailTitle);
                system.QRcodeEmailBody = ConfigNamesValues.Get<String>(NameValues.QRcodeEmailBody);
                system.QRcodeEmailSignature = ConfigNamesValues.Get<String>(NameValues.QRcodeEmailSignature);

                // A null or empty stored label falls back to a localized default; the same applies
                // to TraducaoCNPJ and smtpFromName below.
                if (string.IsNullOrEmpty(system.TraducaoCPF))
                    system.TraducaoCPF = Localization.Translate("TraducaoCPF");

                system.TraducaoCNPJ = ConfigNamesValues.Get<String>(NameValues.TraducaoCNPJ);
                if (string.IsNullOrEmpty(system.TraducaoCNPJ))
                    system.TraducaoCNPJ = Localization.Translate("TraducaoCNPJ");


                if (string.IsNullOrEmpty(system.smtpFromName))
                    system.smtpFromName = Localization.Translate("DefaultSenderName");

                string settingsString = null;
                // Cleared before the inner try, so it is non-null only when the print settings
                // were handled without error.
                system.cardDefaultSettings = null;

                // The inner try stops a bad PrintSettings value from aborting Load: invalid JSON
                // is logged, cardSettings stays null, and loading goes on with the photos.
                try
                {
                    settingsString = ConfigNamesValues.Get<string>(NameValues.PrintSettings);

                    if (!string.IsNullOrEmpty(settingsString))
                    {
                        system.cardSettings = JsonConvert.DeserializeObject<CardSettings>(settingsString);
                    }
                    else
                    {
                        // An empty or missing PrintSettings value gives a fresh default
                        // configuration instead of null.
                        system.cardSettings = CardDefaultSettings.NewConfiguration;
                    }

                    system.cardDefaultSettings = new CardDefaultSettings();
                }
                catch (Exception ex)
                {
                    LogFile.Error(ex, "ConfigNamesValues.Load|LoadConfig|CardSettings|Printer");
                }

                // Image 1 of the CARTAO kind is the front and image 2 is the back. Each is
                // converted to Base64 text, and the using block disposes the loaded Bitmap after
                // that.
                using (Bitmap img = Fotos.Load(1, Fotos.FotoTipo.CARTAO ))
                {
                    if (img == null)
                    {
                        system.fotoFrente = null;
                    }
                    else
                    {
                        // The photo is re-encoded as JPEG, which has no alpha channel and is
                        // lossy, so transparency and fine detail of the source are lost.
                        system.fotoFrente = Util.ToBase64String(img, ImageFormat.Jpeg);
                    }
                }

                using (Bitmap img = Fotos.Load(2, Fotos.FotoTipo.CARTAO ))
                {
                    if (img == null)
                    {
                        system.fotoVerso = null;
                    }
                    else
                    {
                        system.fotoVerso = Util.ToBase64String(img, ImageFormat.Jpeg);
                    }
                }

                system.CreditControl = ConfigNamesValues.Get<bool>(NameValues.CreditControl);

                system.MonetaryValueForCredit = ConfigNamesValues.Get<bool>(NameValues.MonetaryValueForCredit);

                system.ManualAuthorization = ConfigNamesValues.Get<bool>(NameValues.ManualAuthorization);

                system.AllowAccessMessages = ConfigNamesValues.Get<bool>(NameValues.AllowAccessMessages);

                system.AllowAccessMessagesPeriod = ConfigNamesValues.Get<int>(NameValues.AllowAccessMessagesPeriod);

                system.ReEntryLockAllowConfig = ConfigNamesValues.Get<bool>(NameValues.ReEntryLockAllowConfig);

                system.EscortAllowConfig = ConfigNamesValues.Get<bool>(NameValues.EscortAllowConfig);

                system.DisableAccessMethodsAllowConfig = ConfigNamesValues.Get<bool>(NameValues.DisableAccessMethodsAllowConfig);

                system.UseCpfToIdentifyUser = ConfigNamesValues.Get<bool>(NameValues.UseCpfToIdentifyUser);

                system.TwoWayAuthConfig = ConfigNamesValues.Get<bool>(NameValues.TwoWayAuthConfig);

                system.ValidateCPF = ConfigNamesValues.Get<bool>(NameValues.ValidateCPF);

                system.ForceCPFFill = ConfigNamesValues.Get<int>(NameValues.ForceCPFFill);

                system.RandomInspect = ConfigNamesValues.Get<bool>(NameValues.RandomInspect);

                system.RandomInspectLockedPeriod = ConfigNamesValues.Get<int>(NameValues.RandomInspectLockedPeriod);
                system.RandomInspectActivateRelay = ConfigNamesValues.Get<bool>(NameValues.RandomInspectActivateRelay);

                system.FreeTextScreenVisitors = ConfigNamesValues.Get<bool>(NameValues.FreeTextScreenVisitors);

                system.ExpireVisitorsCards = ConfigNamesValues.Get<bool>(NameValues.ExpireVisitorsCards);

                system.ExpireVisitorsOnDateLimit = ConfigNamesValues.Get<bool>(NameValues.ExpireVisitorsOnDateLimit);

                system.PasswordHasNumbers = ConfigNamesValues.Get<bool>(NameValues.PasswordHasNumbers);

                system.PasswordHasNonAlphanumeric = ConfigNamesValues.Get<bool>(NameValues.PasswordHasNonAlphanumeric);

                system.PasswordHasUppercase = ConfigNamesValues.Get<bool>(NameValues.PasswordHasUppercase);

                system.PasswordHasLowercase = ConfigNamesValues.Get<bool>(NameValues.PasswordHasLowercase);

                system.PasswordHasMinimum = ConfigNamesValues.Get<bool>(NameValues.PasswordHasMinimum);

                system.PasswordMinimumLength = ConfigNamesValues.Get<int>(NameValues.PasswordMinimumLength);

                system.dashboardShowPeopleCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowPeopleCount);

                system.dashboardShowVisitorCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowVisitorCount);

                system.dashboardShowBiometryCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowBiometryCount);

                system.dashboardShowCardCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowCardCount);

                system.dashboardShowFaceCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowFaceCount);

                system.dashboardShowBiometryInContingency = ConfigNamesValues.Get<bool>(NameValues.dashboardShowBiometryInContingency);

                system.dashboardShowAccessRulesCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowAccessRulesCount);

                system.dashboardShowAccessCount = ConfigNamesValues.Get<bool>(NameValues.dashboardShowAccessCount);

                system.DeviceNTPEnabled = ConfigNamesValues.Get<bool>(NameValues.DeviceNTPEnabled);

                system.DeviceNTPOffset = ConfigNamesValues.Get<int>(NameValues.DeviceNTPOffset);

                system.DeviceNTPServer1 = ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer1);

                system.DeviceNTPServer2 = ConfigNamesValues.Get<string>(NameValues.DeviceNTPServer2);

                system.MonitoringShowCPF = ConfigNamesValues.Get<bool>(NameValues.MonitoringShowCPF);
                system.MonitoringHighlightDenied = ConfigNamesValues.Get<bool>(NameValues.MonitoringHighlightDenied);
                system.MonitoringHighlightNotIdentified = ConfigNamesValues.Get<bool>(NameValues.MonitoringHighlightNotIdentified);
                system.VisitanteEsconderEmpresaDoVisitante = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderEmpresaDoVisitante);
                system.VisitanteEsconderGrupoDeVisitantes = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderGrupoDeVisitantes);
                system.VisitanteEsconderObservacoes = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderObservacoes);
                system.VisitanteEsconderTelefone = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderTelefone);
                system.VisitanteEsconderListaNegra = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderListaNegra);
                system.VisitanteEsconderEmpresaAVisitar = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderEmpresaAVisitar);
                system.VisitanteEsconderQuantidadeVisitantesPresentes = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderQuantidadeVisitantesPresentes);
                system.VisitanteEsconderContatoResponsavel = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderContatoResponsavel);
                system.VisitanteEsconderCartaoSelecaoEquipamento = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderCartaoSelecaoEquipamento);
                system.VisitanteEsconderCartaoCadastro = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderCartaoCadastro);
                system.VisitanteEsconderBiometriaCadastro = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderBiometriaCadastro);
                system.VisitanteEsconderImpressoes = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderImpressoes);
                system.VisitanteEsconderDataLimite = ConfigNamesValues.Get<bool>(NameValues.VisitanteEsconderDataLimite);

                system.ImportUserEnabled = ConfigNamesValues.Get<bool>(NameValues.ImportUserEnabled);

                system.ImportUserPeriod = ConfigNamesValues.Get<int>(NameValues.ImportUserPeriod);
                system.ActiveDirectoryEnabled = ConfigNamesValues.Get<bool>(NameValues.ActiveDirectoryEnabled);
                system.ActiveDirectoryDomain = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryDomain);
                system.ActiveDirectoryUsername = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryUsername);
                // Taken as stored; Load does not pass it through Decrypt.
                system.ActiveDirectoryPassword = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryPassword);
                //config parking
                system.enableParkingControl = ConfigNamesValues.Get<bool>(NameValues.EnableParkingControl);
                system.numberOfDaysAllowedForParking = ConfigNamesValues.Get<int>(NameValues.NumberOfDaysAllowedForParking);
                //config parking

                //config report message
                system.AddReportSignature = ConfigNamesValues.Get<bool>(NameValues.AddReportSignature);
                //config report message

                //tempo de intervalo agrupar eventos
                system.shortIntervalToIgnore = ConfigNamesValues.Get<int>(NameValues.ShortIntervalToIgnore);
                //tempo de intervalo agrupar eventos

                system.FirstLogin = ConfigNamesValues.Get<bool>(NameValues.FirstLogin);

                system.UseIdBio = ConfigNamesValues.Get<bool>(NameValues.UseIdBio);

                // When FirstLogin is true, UseIdBio is false regardless of the stored value.
                if (system.FirstLogin) system.UseIdBio = false;


                // Each of these six values is replaced by 1 below when it is 0, so a stored 0
                // gives 1 and a stored 15 stays 15.
                system.ArredondamentoHorasTrabalhadas = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasTrabalhadas);
                system.ArredondamentoHorasExtras = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasExtras);
                system.ArredondamentoHorasAtrasos = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAtrasos);
                system.ArredondamentoHorasSaidaAntecipada = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasSaidaAntecipada);
                system.ArredondamentoHorasAusencia = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAusencia);
                system.ArredondamentoHorasAfastamento = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAfastamento); 


                //mapeamento do model

                if (system.ArredondamentoHorasTrabalhadas == 0) system.ArredondamentoHorasTrabalhadas = 1;
                if (system.ArredondamentoHorasExtras == 0) system.ArredondamentoHorasExtras = 1;
                if (system.ArredondamentoHorasAtrasos == 0) system.ArredondamentoHorasAtrasos = 1;
                if (system.ArredondamentoHorasSaidaAntecipada == 0) system.ArredondamentoHorasSaidaAntecipada = 1;
                if (system.ArredondamentoHorasAusencia == 0) system.ArredondamentoHorasAusencia = 1;
                if (system.ArredondamentoHorasAfastamento == 0) system.ArredondamentoHorasAfastamento = 1;

                system.ShowTablesDevices = ConfigNamesValues.Get<bool>(NameValues.ShowTablesDevices);
                system.ShowTablesAreas = ConfigNamesValues.Get<bool>(NameValues.ShowTablesAreas);

                return system;
            }
            catch (Exception ex)
            {
                // The error goes both to the log file and to Logger; the method then falls through
                // to return null.
                LogFile.Error(ex, "ConfigNamesValues.Load|LoadConfig");

                Logger.AddLog(ex.Message);
            }

            return null;
        }      

        /// <summary>
        /// Returns the constant names of the given enum type; a type that is not an enum throws
        /// ArgumentException.
        /// </summary>
        private static string[] ConvertToStringArray(Type type)
        {
            return Enum.GetNames(type);
        }

        /// <summary>
        /// Reverses the encryption of stored secrets. The passphrase and a fixed salt go through
        /// Rfc2898DeriveBytes (PBKDF2), the Base64 text is decoded and run through an AES
        /// decryptor, and the resulting bytes are read as UTF-16. Invalid Base64 raises
        /// FormatException, and a wrong key or damaged data raises CryptographicException; neither
        /// is caught here.
        /// </summary>
        private static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return cipherText;

            string cryptoKey = "CRYPTO_KEY_PLACEHOLDER"; // Deve ser o mesmo da criptografia

            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            using (Aes crypto = Aes.Create())
            {
                 var pdb = new Rfc2898DeriveBytes(
                     cryptoKey,
                     new byte[]
                     { 0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00,
                       0x00}
                 );

                 // Successive GetBytes calls continue one derived stream, so the key is the first
                 // 32 bytes (AES-256) and the IV is the next 16. Swapping the calls or changing a
                 // length would derive different values and break decryption of existing data.
                 crypto.Key = pdb.GetBytes(32);
                 crypto.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cx = new CryptoStream(ms, crypto.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cx.Write(cipherBytes, 0, cipherBytes.Length);
                        // Closing the CryptoStream flushes the final block and strips the padding;
                        // reading ms before this would miss the last block. MemoryStream.ToArray
                        // still works after the stream is closed.
                        cx.Close();
                    }
                    // Encoding.Unicode is UTF-16 little-endian, so the encrypting side must have
                    // produced its bytes in that encoding.
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }


    }

}
