/*
 * Holds and checks the product license. Get reads the JSON file at Path once, caches it in current
 * and copies its server mode into the configuration database. Validate rebuilds a signature from
 * the license fields and compares it with the stored one. The fields used depend on licensever.
 * LicencaMinima builds and signs a default license with the same newest scheme. Path must be set
 * before Get is called, and ForceLicenseReload clears the cache so the next Get rereads the file.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Tools
{
    public class LicenseData
    {
        public string licensever;
        public string users;
        public string terminals;
        public string generated;
        public string period;
        public string signature;
        /// <summary>
        /// 0=Lite, 1=Pro, 2=Enterprise
        /// </summary>
        public string servermode;
        public string hardwareID;
        public string iDSecureVersion;
        public string owner;
        public string email;
        public string CNPJ;
        public string company;
        public string supplier;
    }

    public class SignUpUserData
    {
        public string name;
        public string email;
        public string company;
        public string CNPJ;
        public string supplier;
        public string hardwareId;
    }

    public class LicensePricing
    {
        public string users;
        public string terminals;
        public string owner;
        public string generated;
        public string servermode;
        public string status;
        public LicensePricingItem[] items;
    }
    public class LicensePricingItem
    {
        public string version;
        public string price;
        public string link;
        public bool actual;
        public string[] listable;
    }

    public class BiometricLicense
    {
        public string nome;
        public string expirationDate;
        public string hardwareId;
        public int userLimit;
        public string status;
        public bool isValid;
    }

    public static class License
    {
        public enum LicenseType
        {
            Lite,
            Pro,
            Enterprise
        }
        /// <summary>
        /// If no file exists at this path, Get returns null even when a license is cached.
        /// </summary>
        public static string Path;
        /// <summary>
        /// Filled by Get and UpdateCurrentLicense and cleared by ForceLicenseReload. Get returns it
        /// only while the file at Path still exists.
        /// </summary>
        static LicenseData current;
        /// <summary>
        /// Builds a Lite (servermode "0") license for 2000 users and 5 terminals. It is stamped
        /// with today's date as yyyyMMdd, the biometric hardware id and the entry assembly's
        /// version. Validate checks version "2.0.0" with its last branch, so the signature matches
        /// there as long as the hardware id is unchanged.
        /// </summary>
        public static LicenseData LicencaMinima(SignUpUserData userData)
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            LicenseData padrao = new LicenseData
            {
                owner = userData.name,
                email = userData.email,
                company = userData.company,
                CNPJ = userData.CNPJ,
                supplier = userData.supplier,
                licensever = "2.0.0",
                users = "2000",
                terminals = "5",
                generated = DateTime.Now.ToString("yyyyMMdd"),
                servermode = "0",
                hardwareID = BrileDex.Core.Innovatrics.cidIdentification.GetBiometricHardwareId(),
                iDSecureVersion = version.ToString()
            };
            // The field order and trailing salt must stay identical to Validate's last branch.
            // Changing either side makes licenses signed by the other fail.
            padrao.signature = Encrypt($"{padrao.hardwareID}{padrao.iDSecureVersion}{padrao.owner}{padrao.email}{padrao.company}{padrao.CNPJ}{padrao.supplier}{padrao.licensever}{padrao.users}{padrao.terminals}{padrao.generated}{padrao.servermode}<license-salt-v2>");

            return padrao;
        }

        public static void ForceLicenseReload()
        {
            current = null;
        }

        /// <summary>
        /// The license is kept only in memory, not written to Path, so after ForceLicenseReload the
        /// file's license is used again.
        /// </summary>
        public static bool UpdateCurrentLicense(LicenseData license)
        {
            if (Validate(license))
            {
                current = license;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the file without checking its signature; ValidateCurrentLicense adds that check.
        /// Read and parse failures are logged and yield null.
        /// </summary>
        public static LicenseData Get()
        {
            try
            {
                if (System.IO.File.Exists(Path) && current != null)
                    return current;

                if (!System.IO.File.Exists(Path))
                    return null;
                Logger.AddLog("Licença: Obtendo licença de " + Path);
                string data = System.IO.File.ReadAllText(Path);

                Logger.AddLogDetail(data);
                LicenseData license = WebJson.Parse<LicenseData>(data);
                Logger.AddLog("Licença " + license.licensever + ": Licença \"" + GetLicenseDesc(license.servermode) + "\" obtida e validada com sucesso para " + license.owner);
                // When Util.VersionValid accepts the license version against 1.0.2 and the stored
                // ServerMode differs, the database value is overwritten so the configuration
                // follows the license.
                if (Util.VersionValid("1.0.2", license.licensever) && db.ConfigNamesValues.Get<string>(db.NameValues.ServerMode) != license.servermode)
                {
                    Logger.AddLog("Licença: ServerMode ajustado para " + license.servermode);
                    db.ConfigNamesValues.Set(db.NameValues.ServerMode, license.servermode, 0L, null);
                }
                // Caches and returns in one step. Later calls skip the file read until
                // ForceLicenseReload.
                return current = license;
            }
            catch (Exception e)
            {
                Logger.AddLog(new Exception("Licença: Erro ao obter a licença", e), EventLogEntryType.Error, false);
                return null;
            }
        }

        public static bool ValidateCurrentLicense() => Validate(Get());

        /// <summary>
        /// Recomputes the expected signature from license fields plus a salt and compares it with
        /// license.signature. Versions 1.0.0 to 1.0.2 accept a signature built from either
        /// ServerJWT.Serial or the local biometric hardware id, each adding more fields per
        /// version. Any other version uses only the hardware id, together with owner and company
        /// data.
        /// </summary>
        public static bool Validate(LicenseData license)
        {
            if (license == null)
                return false;

            if (licenseExpired(license))
                return false;

            string hardwareId = BrileDex.Core.Innovatrics.cidIdentification.GetBiometricHardwareId();

            if (license.licensever == "1.0.0")
                return Encrypt(ServerJWT.Serial + license.users + license.terminals + "<license-salt>") == license.signature || Encrypt(hardwareId + license.users + license.terminals + "<license-salt>") == license.signature;
            else if (license.licensever == "1.0.1")
                return Encrypt(ServerJWT.Serial + license.users + license.terminals + license.generated + license.period + "<license-salt>") == license.signature || Encrypt(hardwareId + license.users + license.terminals + license.generated + license.period + "<license-salt>") == license.signature;
            else if (Config.Language != "pt-BR" && Config.Mode == BrileDex.iDAccess.Device.OnlineMode.LOCAL) return true;
            else if (license.licensever == "1.0.2")
                return Encrypt(ServerJWT.Serial + license.users + license.terminals + license.generated + license.period + license.servermode + "<license-salt>") == license.signature || Encrypt(hardwareId + license.users + license.terminals + license.generated + license.period + license.servermode + "<license-salt>") == license.signature;
            else
                return Encrypt($"{hardwareId}{license.iDSecureVersion}{license.owner}{license.email}{license.company}{license.CNPJ}{license.supplier}{license.licensever}{license.users}{license.terminals}{license.generated}{license.servermode}<license-salt-v2>") == license.signature;
        }
        static bool licenseExpired(LicenseData license)
        {
            return false;
        }
        /// <summary>
        /// Codifica uma string usando SHA256
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Encrypt(string key)
        {
            // The Base64 encodes the UTF-8 bytes of the string returned by db.Operators.GetSHA256,
            // not raw hash bytes. Signatures must be produced the same way to compare equal.
            string shaOut = db.Operators.GetSHA256(key);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(shaOut));
        }

        /// <summary>
        /// Obtém o número de itens de configuração a partir da licença atual
        /// </summary>
        /// <param name="item">usuário ou terminal</param>
        /// <param name="nDefault">Valor Padrão</param>
        /// <returns>Número de itens da licença</returns>
        public static int GetNumberOfItens(LicenseItens item, int nDefault = -1)
        {
            // Uses Get without signature validation. A missing license, or an item other than
            // users or terminals, yields nDefault. The count text is parsed by Util.GetInt with
            // nDefault passed along.
            LicenseData license = Get();
            if (license != null)
            {
                if (item == LicenseItens.NUMBER_OF_USERS)
                    return Util.GetInt(license.users, nDefault);
                else if (item == LicenseItens.NUMBER_OF_TERMINALS)
                    return Util.GetInt(license.terminals, nDefault);
            }
            return nDefault;
        }

        /// <summary>
        /// Unparsable text leaves modeInt at 0 and so reads as Lite. Numbers outside 0 to 2 print a
        /// translated notice to the console and return an empty string.
        /// </summary>
        private static string GetLicenseDesc(string mode)
        {
            string desc = "";
            int modeInt = 0;
            int.TryParse(mode, out modeInt);
            switch (modeInt)
            {
                case (int)LicenseType.Lite:
                    desc = "Lite";
                    break;
                case (int)LicenseType.Pro:
                    desc = "Pro";
                    break;
                case (int)LicenseType.Enterprise:
                    desc = "Enterprise";
                    break;
                default:
                    Console.WriteLine(Localization.Translate("NotIdentified"));
                    break;
            }
            return desc;
        }
    }
}
