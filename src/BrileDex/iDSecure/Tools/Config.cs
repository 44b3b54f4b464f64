/*
 * Holds server settings from two sources. The static constructor loads config.xml once, before any
 * member is first used, and the properties in the first region read it on each access, falling
 * back to built-in defaults. The second region is filled from the database by LoadConfiguration,
 * which Program.ConnectDatabaseAndCheck calls after the tables are checked. Until then those
 * properties keep their initializers. The class also resolves the integration folder and finds
 * files embedded in this assembly.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using BrileDex.iDSecure.db;
using RemoteBio;
using OnlineMode = BrileDex.iDAccess.Device.OnlineMode;

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Configurações do servidor: arquivo config.xml ao lado do executável (ConfigRemoteBio)
    /// e valores gravados no banco (ConfigNamesValues), carregados por LoadConfiguration
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Runs before the first use of Config, so Values is already loaded when any property is
        /// read.
        /// </summary>
        static Config()
        {
            ConfigRemoteBio.Values.Load();
        }

        public static ConfigRemoteBio Values { get { return ConfigRemoteBio.Values; } }

        #region config.xml
        /// <summary>
        /// Each read goes back to Values, with the second argument as the default. With no
        /// config.xml entries, BaseURL gives plain http on localhost port 30443.
        /// </summary>
        public static string AccessIP { get { return Values[Parameters.AccessIP, "localhost"]; } }
        public static int Port { get { return Values[Parameters.Port, 30443]; } }
        public static bool SSL { get { return Values[Parameters.SSL, false]; } }
        public static bool Sync { get { return Values[Parameters.SyncTask, true]; } }
        public static int syncNumThreads { get { return Values[Parameters.SyncNumThreads, 10]; } }
        public static bool Contingency { get { return Values[Parameters.Contingency, false]; } }
        public static bool ConfirmSpin { get { return Values[Parameters.ConfirmSpin, false]; } }
        public static int CatracaMaxTemplates { get { return Values[Parameters.CatracaMaxTemplates, 2000]; } }
        public static bool DeleteUnbindedFromDevice { get { return Values[Parameters.DeleteUnbindedFromDevice, true]; } }
        public static bool SyncRemovedCardsToDevice { get { return Values[Parameters.SyncRemovedCardsToDevice, false]; } }
        public static bool AlarmOnAccessDenied { get { return Values[Parameters.AlarmOnAccessDenied, false]; } }
        public static bool OnlineStatusThread { get { return Values[Parameters.OnlineStatusThread, false]; } }
        /// <summary>
        /// Not read from config.xml; set from elsewhere at run time.
        /// </summary>
        public static bool UseREP { get; set; }
        #endregion

        /// <summary>
        /// Endereço deste servidor para os equipamentos
        /// </summary>
        public static string BaseURL { get { return (SSL ? "https://" : "http://") + AccessIP + ":" + Port; } }

        /// <summary>
        /// Pasta das fotos tiradas pelas câmeras de integração (termina com separador)
        /// </summary>
        public static string IntegrationPath
        {
            get
            {
                // Falls back to the AppDomain base folder when Program.DetectEXE has not yet set
                // ExePath.
                string path = Path.Combine(Software.ExePath ?? AppDomain.CurrentDomain.BaseDirectory, "integration") + Path.DirectorySeparatorChar;
                // Runs on every read; it does nothing when the folder already exists.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Assembly com as classes do módulo de acesso
        /// </summary>
        public static readonly Assembly acessoAssembly = typeof(Config).Assembly;

        /// <summary>
        /// Arquivo distribuído dentro do executável (recurso), null se não existir
        /// </summary>
        public static Stream GetFile(string name)
        {
            // Empty or null names return null without searching.
            if (string.IsNullOrEmpty(name))
                return null;
            // Turns path separators into dots, matching how resource names are built. For example,
            // "web/index.html" becomes ".web.index.html". The leading dot stops "ndex.html" from
            // matching the same resource.
            string resource = "." + name.Replace('/', '.').Replace('\\', '.');
            foreach (string res in acessoAssembly.GetManifestResourceNames())
            {
                // The suffix is compared ignoring case, and the first match wins. The caller owns
                // the returned stream.
                if (res.EndsWith(resource, StringComparison.OrdinalIgnoreCase))
                    return acessoAssembly.GetManifestResourceStream(res);
            }
            return null;
        }

        #region Banco de dados (ConfigNamesValues)
        /// <summary>
        /// These defaults apply only until LoadConfiguration succeeds.
        /// </summary>
        public static string Language { get; private set; } = "pt-BR";
        /// <summary>
        /// For example, "pt-BR" becomes "pt_BR".
        /// </summary>
        public static string DeviceLanguage { get { return Language.Replace('-', '_'); } }
        public static OnlineMode Mode { get; private set; } = OnlineMode.Offline;
        public static int VisitorTime { get; set; } = 6;
        public static int VerificationMode { get; set; } = 1;
        public static bool HasCamera { get; set; }
        public static bool ResetAdeCount { get; private set; }
        public static int NumberOfDaysAllowedForAde { get; private set; }
        public static int NumberOfHoursAllowedForAde { get; private set; }
        public static bool EnableParkingControl { get; private set; }
        public static bool CreditControl { get; private set; }
        public static bool ManualAuthorization { get; private set; }
        public static int MaxRequestAttempts { get; private set; } = 1;
        public static bool EncryptSqlServer { get; private set; }
        public static string SmtpServer { get; private set; }
        public static bool ActiveDirectoryEnabled { get; private set; }
        public static string ActiveDirectoryDomain { get; private set; }
        public static string ActiveDirectoryUsername { get; private set; }
        public static string ActiveDirectoryPassword { get; private set; }

        /// <summary>
        /// An empty language keeps the current one, but the current value is still written back
        /// through ConfigNamesValues.Set along with idOperator and the optional connection.
        /// </summary>
        public static void SetLanguage(string language, long idOperator, DbConnection db = null)
        {
            if (!string.IsNullOrEmpty(language))
                Language = language;
            ConfigNamesValues.Set(NameValues.Language, Language, idOperator, db);
        }

        /// <summary>
        /// Carrega as configurações gravadas no banco
        /// </summary>
        public static void LoadConfiguration()
        {
            try
            {
                // Only a non-empty stored language replaces the current one.
                string language = ConfigNamesValues.Get<string>(NameValues.Language);
                if (!string.IsNullOrEmpty(language))
                    Language = language;

                // Modo do servidor conforme a licença: 0=Lite, 1=Pro, 2=Enterprise
                int serverMode = ConfigNamesValues.Get<int>(NameValues.ServerMode);
                // Any value other than the Enterprise or Pro codes, including one that was never
                // stored, leaves the server Offline.
                if (serverMode == (int)License.LicenseType.Enterprise)
                    Mode = OnlineMode.Enterprise;
                else if (serverMode == (int)License.LicenseType.Pro)
                    Mode = OnlineMode.Online;
                else
                    Mode = OnlineMode.Offline;

                // Unlike Language, these are overwritten with whatever Get returns, with no check
                // for empty values.
                VisitorTime = ConfigNamesValues.Get<int>(NameValues.VisitorTime);
                VerificationMode = ConfigNamesValues.Get<int>(NameValues.VerificationMode);
                ResetAdeCount = ConfigNamesValues.Get<bool>(NameValues.ResetADECount);
                NumberOfDaysAllowedForAde = ConfigNamesValues.Get<int>(NameValues.NumberOfDaysAllowedForADE);
                NumberOfHoursAllowedForAde = ConfigNamesValues.Get<int>(NameValues.NumberOfHoursAllowedForADE);
                EnableParkingControl = ConfigNamesValues.Get<bool>(NameValues.EnableParkingControl);
                CreditControl = ConfigNamesValues.Get<bool>(NameValues.CreditControl);
                ManualAuthorization = ConfigNamesValues.Get<bool>(NameValues.ManualAuthorization);
                MaxRequestAttempts = ConfigNamesValues.Get<int>(NameValues.MaxRequestAttempts);
                EncryptSqlServer = ConfigNamesValues.Get<bool>(NameValues.EncryptSqlServer);
                SmtpServer = ConfigNamesValues.Get<string>(NameValues.SmtpServer);
                ActiveDirectoryEnabled = ConfigNamesValues.Get<bool>(NameValues.ActiveDirectoryEnabled);
                ActiveDirectoryDomain = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryDomain);
                ActiveDirectoryUsername = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryUsername);
                ActiveDirectoryPassword = ConfigNamesValues.Get<string>(NameValues.ActiveDirectoryPassword);
            }
            catch (Exception ex)
            {
                // Fields assigned before the failing read keep their new values, and the rest keep
                // their previous ones. The error is logged as a warning and not rethrown.
                Logger.AddLog(new Exception("Erro ao carregar as configurações do banco", ex), System.Diagnostics.EventLogEntryType.Warning);
            }
        }
        #endregion
    }
}
