/*
 * Implements the product-license service: it reads, validates, creates and stores the license
 * file, reports pricing tiers and the current license, and manages the separate Innovatrics
 * biometric license. SignUp and Upload both end in Save, which re-validates, rewrites the JSON
 * file at License.Path, may record the server mode in configuration, and refreshes License's
 * current copy. Upload also runs VerifyMinimalSpecs for server-mode licenses and saves only when
 * that check passes. The biometric methods go through cidIdentification and turn its license
 * record into display strings. RestartService3 restarts the service by launching a generated batch
 * file that kills the current process.
 */
using static BrileDex.Core.Innovatrics;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using BrileDex.Core.Tools;
using BrileDex.Core.Resources;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDAccess;

namespace BrileDex.iDSecure.Tools
{
    public class WebLicense : ILicenseServices
    {
        /*
         * Métodos referentes à licença do produto
         */
        public Boolean HasLicense()
        {
            // A license exists exactly when License.Get returns a non-null object.
            return License.Get() != null;
        }

        public Boolean SignUp(SignUpUserData userData)
        {
            if (userData == null)
                return false;

            // A CNPJ is optional. When one is given it must pass CnpjValidator and is stored in
            // normalized form; otherwise signup fails before anything is written.
            if (!string.IsNullOrEmpty(userData.CNPJ))
            {
                if (!CnpjValidator.IsValid(userData.CNPJ))
                    return false;
                userData.CNPJ = CnpjValidator.Normalize(userData.CNPJ);
            }

            // The biometric hardware id is set here, overwriting any client value, before
            // License.LicencaMinima builds the license from the user data.
            userData.hardwareId = cidIdentification.GetBiometricHardwareId();

            LicenseData ld = License.LicencaMinima(userData);
            // The result is Save's result, so false also covers a built license that fails
            // License.Validate or a file that cannot be written.
            return Save(ld);
        }

        public DefaultResponse Upload(LicenseData license)
        {
            bool valid = License.Validate(license);
            DefaultResponse ret = new DefaultResponse();

            if (valid)
            {
                ret.success = true;

                //   Verifica compatibilidade minima do hardware: 
                //   Apenas para licenças do tipo servidor
                if (license.servermode == "2")
                {
                    // Server-mode "2" licenses must pass the hardware check. VerifyMinimalSpecs
                    // always returns an object, so its success and message replace the initial
                    // response, and a failed check leaves success false and the license unsaved.
                    DefaultResponse requerimentos = VerifyMinimalSpecs();

                    if (requerimentos != null)
                        ret = requerimentos;
                }

                // The separator is added only after a non-empty spec report, keeping the report
                // and the success text apart in the HTML message.
                if (!string.IsNullOrEmpty(ret.message))
                    ret.message += "<br><br>";

                if (ret.success)
                {
                    // The license is saved only when validation and, in server mode, the spec
                    // check have both succeeded.
                    Save(license);
                    ret.message += Localization.Translate("LicenseSuccess");
                }
            }
            else
            {
                ret.success = false;
                ret.message = Localization.Translate("LicenseInvalid");
            }
            return ret;
        }

        private DefaultResponse VerifyMinimalSpecs()
        {
            // CPU thresholds: scores below 1000 fail, 1000 to 1999 are acceptable, and 2000 and up
            // are ideal; RAM below 7000 MB fails regardless of score.
            int ns1 = 1000, ns2 = 2000;
            bool passable = true;
            int cpuScore = CPU_Benchmark.Whetstone.getSum();
            long ram = SystemInfo.GetMemoryInfoMB();
            string logCpu = "";

            // For example, score 2500 with 6000 MB fails here because of RAM, while score 1500
            // with 8000 MB reaches the acceptable branch and stays passable. Only the failing and
            // acceptable branches print the measured score and RAM.
            if (cpuScore < ns1 || ram < 7000)
            {
                passable = false;
                logCpu += Localization.Translate("CpuScore1");
                logCpu += cpuScore.ToString() + " | RAM: " + ram.ToString() + "MB) ";
                logCpu += Localization.Translate("CpuScoreTooLow");
                logCpu += "<br><br>";
            }
            else if (cpuScore >= ns1 && cpuScore < ns2)
            {
                logCpu += Localization.Translate("CpuScore1");
                logCpu += cpuScore.ToString() + " | RAM: " + ram.ToString() + "MB) ";
                logCpu += Localization.Translate("CpuScoreOkay");
                logCpu += "<br><br>";
            }
            else
            {
                logCpu += Localization.Translate("CpuScoreIdeal");
                logCpu += "<br><br>";
            }

            try
            {
                // Reading the biometric license is a probe: any exception means there is no usable
                // Innovatrics license and fails the check.
                cidIdentification.GetLicense();
            }
            catch
            {
                passable = false;
                logCpu += Localization.Translate("LicenseInnovatricsNotFound");
                logCpu += "<br><br>";
            }

            // Server-mode licenses are refused whenever the database is SQLite.
            if (DAL.IsSQLite)
            {
                passable = false;
                logCpu += Localization.Translate("SQLiteNotSupported");
                logCpu += "<br><br>";
            }

            // All failures accumulate in one message, so every unmet requirement is reported at
            // once.
            return new DefaultResponse { success = passable, message = logCpu };
        }

        private bool hasInternetConnection()
        {
            return (NetworkInterface.GetIsNetworkAvailable());
        }

        private bool Save(LicenseData license)
        {
            try
            {
                // Validation is repeated here because SignUp reaches Save without having validated
                // the license it built.
                if (!License.Validate(license))
                    return false;

                string json = WebJson.Stringify(license);

                if (System.IO.File.Exists(License.Path))
                    System.IO.File.Delete(License.Path);

                // The server mode is copied into configuration only when
                // Util.VersionValid("1.0.2", licensever) holds, the same condition getPricing uses
                // to decide whether to report servermode.
                if (Util.VersionValid("1.0.2", license.licensever))
                {
                    ConfigNamesValues.Set(NameValues.ServerMode, license.servermode, 0);
                }

                System.IO.File.WriteAllText(License.Path, json);
                // Updating License's current copy after the write keeps the in-memory license in
                // step with the file.
                License.UpdateCurrentLicense(license);
                return true;
            }
            catch (Exception e)
            {
                // Errors are logged with the Error type, which, unlike the default Warning, is
                // passed on to WinLog.
                Logger.AddLog(new Exception("Erro ao gravar a licença", e), System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
        }

        public int getScore()
        {
            // Returns the same Whetstone sum that VerifyMinimalSpecs compares against its
            // thresholds.
            return CPU_Benchmark.Whetstone.getSum();
        }

        public void RestartService3()
        {
            ServerJWT.Check(null, Permission.NotAvailable);
            Logger.AddLog("Nova licença carregada, reiniciando...");
            Thread.Sleep(10000);

            var exePath = Software.ExePath + "RestartService3.bat";
            // The current process id is written into the batch so the kill command targets this
            // exact instance before the service is started again.
            int pID = System.Diagnostics.Process.GetCurrentProcess().Id;

            // StreamWriter with a path creates or overwrites the file, so each restart replaces
            // the previous script.
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(exePath))
            {
                file.WriteLine("iDSecureKill -f " + pID);
                file.WriteLine("iDSecureSleep 15");
                file.WriteLine("net start iDSecure");
            }

            // The batch runs as its own process with the executable folder as working directory.
            // The final log line is written before the script's kill command ends this process.
            new System.Diagnostics.Process { StartInfo = { FileName = exePath, WorkingDirectory = Software.ExePath } }.Start();
            Logger.AddLog("Reiniciado com sucesso. Licença nova foi ativada.");
        }

        public LicensePricing getPricing()
        {
            try
            {
                //versão atual
                LicenseData license = License.Get();

                //carrega atuais
                LicensePricing returnPricing = new LicensePricing();
                returnPricing.users = license.users;
                returnPricing.terminals = license.terminals;
                // Inserts a space at camel-case boundaries: after a lowercase letter followed by
                // an uppercase one, and after an uppercase letter that begins a new capitalised
                // word. So "BlueRiver" becomes "Blue River" and "ABCTech" becomes "ABC Tech".
                returnPricing.owner = System.Text.RegularExpressions.Regex.Replace(license.owner, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");
                returnPricing.generated = license.generated;
                // Only server-mode licenses get a status from the biometric engine; other modes
                // keep the LicensePricing default.
                returnPricing.status = license.servermode == "2" ? cidIdentification.LicenseStatus() : returnPricing.status;

                //formata generated como dd/MM/yyyy
                if (Util.VersionValid("1.0.1", license.licensever))
                {
                    // generated is stored as yyyyMMdd, and characters 6–7, 4–5 and 0–3 are
                    // reassembled as dd/MM/yyyy. Licenses failing the version check keep the raw
                    // value.
                    returnPricing.generated = license.generated.Substring(6, 2) + "/"
                        + license.generated.Substring(4, 2) + "/"
                        + license.generated.Substring(0, 4);
                }

                //adiciona modo de servidor
                if (Util.VersionValid("1.0.2", license.licensever))
                {
                    returnPricing.servermode = license.servermode;
                }

                var items = new System.Collections.Generic.List<LicensePricingItem>();

                //adiciona listagem - Lite
                var liteListable = new System.Collections.Generic.List<string>();
                liteListable.Add("2000 Usuários");
                liteListable.Add("5 Terminais");
                liteListable.Add("Gerenciamento de Áreas");
                liteListable.Add("Gerenciamento de Grupos");
                liteListable.Add("Horários Customizáveis");
                liteListable.Add("Operadores com perfis de acesso");
                liteListable.Add("Regras de Acesso");
                liteListable.Add("Relatórios");
                liteListable.Add("Visitantes");

                // The three tiers are fixed, and Lite is always flagged as the current one,
                // whatever the loaded license says.
                items.Add(new LicensePricingItem
                {
                    version = "Lite",
                    price = "Grátis",
                    link = "https://www.vendor.example/",
                    actual = true,
                    listable = liteListable.ToArray()
                });

                //adiciona listagem - Pro
                var proListable = new System.Collections.Generic.List<string>();
                proListable.Add("2000 Usuários");
                proListable.Add("50 Terminais");
                proListable.Add("Contingência local no terminal");
                proListable.Add("Controle de dupla - entrada");
                proListable.Add("Exportação de dados do sistema");
                proListable.Add("Gerenciamento centralizado dos logs");
                proListable.Add("Logs de Auditoria");
                proListable.Add("Todos os recursos da versão Lite");

                items.Add(new LicensePricingItem
                {
                    version = "Pro",
                    price = "Consulte",
                    link = "https://www.vendor.example/",
                    actual = false,
                    listable = proListable.ToArray()
                });

                //adiciona listagem - Enterprise 
                var enterpriseListable = new System.Collections.Generic.List<string>();
                enterpriseListable.Add("50.000 Usuários");
                enterpriseListable.Add("Terminais Ilimitados");
                enterpriseListable.Add("Todos os recursos da versão Pro");

                items.Add(new LicensePricingItem
                {
                    version = "Enterprise",
                    price = "Consulte",
                    link = "https://www.vendor.example/",
                    actual = false,
                    listable = enterpriseListable.ToArray()
                });

                returnPricing.items = items.ToArray();

                return returnPricing;
            }
            catch (Exception e)
            {
                Logger.AddLog("Não foi possível obter pricing de licenças: " + e.Message);
                // On any failure, including License.Get returning null, an empty pricing with no
                // tiers is returned instead of throwing.
                return new LicensePricing
                {
                    users = "",
                    terminals = "",
                    owner = "",
                    generated = "",
                    items = new System.Collections.Generic.List<LicensePricingItem>().ToArray()
                };
            }
        }

        /*
         * Métodos referentes à licença da API Detecta
         */
        public DefaultResponse UploadBiometric(byte[] license)
        {
            bool valid;
            DefaultResponse ret = new DefaultResponse();
            try
            {
                // A null upload counts as invalid without touching the engine.
                if (license != null)
                {
                    var licensePath = CidIdentification.CidInnovatricsExtensions<long>.biometricLicensePath;
                    valid = cidIdentification.UploadLicense(license);
                }
                else
                    valid = false;
            }
            catch (Exception e)
            {
                // Engine errors are logged as Warning, which stays in the text log only, and are
                // reported as an invalid license.
                Logger.AddLog(e, System.Diagnostics.EventLogEntryType.Warning);
                valid = false;
            }
            ret.success = valid;
            if (valid)
                ret.message = "Licença Innovatrics ativada com sucesso!";
            else
                ret.message = "Licença Innovatrics não é válida.";
            return ret;
        }

        public BiometricLicense getBiometricLicense()
        {
            try
            {
                var licenseInformation = cidIdentification.GetLicense();

                BiometricLicense ret = new BiometricLicense();

                // The client id comes back as a zero-terminated byte array and is turned into text
                // by ByteToString.
                ret.nome = ByteToString(licenseInformation.clientId);
                ret.hardwareId = cidIdentification.GetBiometricHardwareId();
                // A zero day means no expiry and shows the translated "Never"; otherwise the date
                // is day/month/year without zero padding.
                ret.expirationDate = licenseInformation.expirationDay == 0 ? Localization.Translate("Never") : licenseInformation.expirationDay.ToString() + "/" + licenseInformation.expirationMonth.ToString() + "/" + licenseInformation.expirationYear.ToString();
                ret.userLimit = licenseInformation.userLimit;
                ret.status = (isLicenseDateValid(licenseInformation)) ? Localization.Translate("ValidLicense") : Localization.Translate("ExpiredLicense");
                ret.isValid = isLicenseDateValid(licenseInformation);

                return ret;
            }
            catch (Exception)
            {
                Logger.AddLog("Não foi possível encontrar a licença Innovatrics.");

                // The fallback still reports this machine's hardware id, and isValid is left at
                // its default false.
                return new BiometricLicense
                {
                    nome = "",
                    hardwareId = cidIdentification.GetBiometricHardwareId(),
                    expirationDate = "",
                    userLimit = 0,
                    status = Localization.Translate("LicenseNotFound")
                };
            }
        }

        public bool isLicenseDateValid(Innovatrics.IEngine.LicenseInformation li)
        {
            // Any zero component means the license never expires.
            if (li.expirationYear == 0 || li.expirationDay == 0 || li.expirationMonth == 0)     //data zerada: licença sem expiração
                return true;

            // The expiry date is built at midnight, so a license is already invalid during its
            // expiration day. Out-of-range components make the DateTime constructor throw, which
            // getBiometricLicense turns into its not-found result.
            if (new DateTime(li.expirationYear, li.expirationMonth, li.expirationDay) > DateTime.Now)
                return true;

            return false;
        }

        private string ByteToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes the char with the same code, so values above 127 map to
                // Latin-1 characters. The first zero byte ends the name and underscores become
                // spaces; for example, the bytes of "AB_C", then 0, then "xyz" give "AB C".
                char c = (char)bytes[i];
                if (c == '\x00')
                    break;
                else if (c == '_')
                    sb.Append(" ");
                else
                    sb.Append((char)bytes[i]);
            }
            return sb.ToString();
        }

        public string getSerial()
        {
            return ServerJWT.Serial;
        }
    }

    public class DefaultResponse
    {
        /// <summary>
        /// success defaults to false and message to empty, so Upload can test message with
        /// IsNullOrEmpty and append to it directly.
        /// </summary>
        public bool success;
        public string message = "";
    }
}
