/*
 * Registers, removes, starts and stops this program's Windows service. Install and Uninstall run
 * the framework's InstallUtil.exe on this assembly, which instantiates this RunInstaller-marked
 * class. Its constructor then supplies the LocalSystem process installer and the iDSecure service
 * installer built in InitializeComponent. After a successful install, sc.exe sets
 * restart-on-failure recovery and, when credentials are given, changes the logon account. Start
 * and Stop share StartStop, which opens the service through a ServiceController, applies the
 * action and logs the status before and after.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrileDex.iDSecure
{
    [RunInstaller(true)]
    public class ServerInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;

        public ServiceInstaller iDSecure;
        public ServiceInstaller iDAttendance;

        /// <summary>
        /// InitializeComponent must run first because it creates the service installers added here;
        /// only the iDSecure installer is added to Installers.
        /// </summary>
        public ServerInstaller()
        {
            this.InitializeComponent();

            var process = new ServiceProcessInstaller();
            // LocalSystem is the account at install time; ChangeLogon may replace it afterwards.
            process.Account = ServiceAccount.LocalSystem;
            Program.DetectEXE();

            Installers.Add(process); 
            Installers.Add(this.iDSecure);
        }

        public static void Install(string user, string password)
        {
            InstallUninstall(true, user, password);
        }

        public static void Uninstall()
        {
            InstallUninstall(false, "", "");
        }

        /// <summary>
        /// Quotes one argument by the usual Windows command-line rules: backslashes before a quote
        /// are doubled and the quote is escaped, and trailing backslashes are doubled so they don't
        /// escape the closing quote. For example, a"b becomes "a\"b" and C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private static void ChangeLogon(string user, string password)
        {
            // Skipped when either value is empty, which is what Uninstall passes and what an
            // install without credentials passes.
            if (user != "" && password != "")
            {
                Logger.AddLog($"ChangeLogon");
                try
                {
                    string user_local = user;
                    if (!user.Contains("\\"))
                    {
                        user_local = $".\\{user}";
                    }
                    using (Process process = new Process())
                    {
                        ProcessStartInfo start_info = process.StartInfo;
                        start_info.CreateNoWindow = true;
                        start_info.UseShellExecute = false;
                        start_info.RedirectStandardOutput = true;
                        start_info.FileName = "sc.exe";
                        start_info.Arguments = $" config {QuoteArgument(Software.ServiceName)} obj= {QuoteArgument(user_local)} password= {QuoteArgument(password)}";
                        // Started without waiting for it to finish, so only exceptions from
                        // starting the process reach the catch.
                        process.Start();
                    }
                }
                catch (Exception e)
                {
                    Logger.AddLog($"{e.Message}");
                }
            }
        }

        /// <summary>
        /// With the defaults the command is failure "iDSecure" reset= 0 actions= restart/60000,
        /// which asks Windows to restart the service 60000 ms (one minute) after a failure, with a
        /// reset period of 0 seconds.
        /// </summary>
        private static void SetRecoveryOptions(string serviceName = "iDSecure", string action = "restart", int reset = 0, int delayTimeout = 60000)
        {
            int exitCode;

            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc.exe";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // tell Windows that the service should restart if it fails
                startInfo.Arguments = $"failure \"{serviceName}\" reset= {reset} actions= {action}/{delayTimeout}";

                process.Start();
                // Waits without a timeout so that the exit code can be read; a nonzero code means
                // sc.exe rejected the change.
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
            {
                Logger.AddLog($"Falha ao configurar opções de recuperação: {exitCode.ToString()}{Environment.NewLine}", System.Diagnostics.EventLogEntryType.Error, false);
            }
            else
            {
                Logger.AddLog($"Sucesso ao configurar opções de recuperação{Environment.NewLine}", System.Diagnostics.EventLogEntryType.SuccessAudit, false);
            }
        }

        private static void InstallUninstall(bool lInstall, string user, string password)
        {
            try
            {
                // Builds the .NET 4 InstallUtil path, under Framework64 on 64-bit Windows, for
                // example C:\Windows\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe.
                string str = Environment.GetEnvironmentVariable("SystemRoot") + "\\Microsoft.NET\\Framework";
                if (Environment.Is64BitOperatingSystem)
                {
                    str = str + "64";
                }
                str = str + "\\v4.0.30319\\InstallUtil.exe";
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = str;
                if (lInstall)
                {
                    process.StartInfo.Arguments = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
                }
                else
                {
                    // /u runs the uninstall side of the same installers in this assembly.
                    process.StartInfo.Arguments = "/u \"" + Assembly.GetExecutingAssembly().Location + "\"";
                }
                process.Start();
                // Waits up to 10 seconds before reading the output and the exit code.
                process.WaitForExit(10000);
                string str1 = process.StandardOutput.ReadToEnd();
                if (!lInstall)
                {
                    if (process.ExitCode == 0)
                    {
                        Logger.AddLog("Serviço Removido\r\n" + str1, EventLogEntryType.SuccessAudit, false);
                    }
                    else
                    {
                        Logger.AddLog("Erro ao Remover o Serviço\r\n" + str1, EventLogEntryType.FailureAudit, false);
                    }
                }
                else if (process.ExitCode != 0)
                {
                    Logger.AddLog(string.Concat("Erro ao Instalar Serviço\r\n", str1), EventLogEntryType.FailureAudit, false);
                }
                else
                {
                    Logger.AddLog(string.Concat("Serviço Instalado\r\n", str1), EventLogEntryType.SuccessAudit, false);

                    // Recovery options and the logon change follow only a successful install, and
                    // the service name passed here is the fixed default rather than
                    // Software.ServiceName.
                    ServerInstaller.SetRecoveryOptions("iDSecure");
                    // update the service account password
                    ServerInstaller.ChangeLogon(user, password);
                }
            }
            catch (Exception exception)
            {
                Logger.AddLog(new Exception($"InstallUninstall: {Software.ServiceName} ERRO: {exception.Message}", exception), EventLogEntryType.Error, false);
            }
        }

        public static void Start()
        {
            // Start is called in any state other than Running, not only when the service is
            // Stopped.
            StartStop((ServiceController service) =>
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            });
        }

        public static void Stop()
        {
            StartStop((ServiceController service) =>
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                }
            });
        }

        /// <summary>
        /// Errors such as a missing service or a state change the service rejects are logged as
        /// warnings and not rethrown.
        /// </summary>
        private static void StartStop(Action<ServiceController> service)
        {
            try
            {
                Logger.AddLog($"StartStop: {Software.ServiceName}");
                using (var sc = new ServiceController(Software.ServiceName))
                {
                    Logger.AddLog($"StartStop: {Software.ServiceName} Current Status: {sc.Status}");
                    service.Invoke(sc);
                    // Gives the service three seconds to change state; Refresh is needed because
                    // ServiceController caches Status, and without it the second log line would
                    // repeat the old value.
                    Thread.Sleep(3000);
                    sc.Refresh();
                    Logger.AddLog($"StartStop: {Software.ServiceName} New Status: {sc.Status}");
                }
            }
            catch (Exception e)
            {
                Logger.AddLog(new Exception($"StartStop: {Software.ServiceName} ERRO: {e.Message}", e), EventLogEntryType.Warning, false);
            }
        }

        private void iDAttendance_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void iDSecure_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes components only on an explicit Dispose, and before the base installer
            // cleans up.
            if ((!disposing ? false : this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates both service installers with their names, descriptions and automatic start type,
        /// and hooks their AfterInstall events to handlers with empty bodies.
        /// </summary>
        private void InitializeComponent()
        {
            this.iDSecure = new ServiceInstaller();
            this.iDAttendance = new ServiceInstaller();
            //
            // iDSecure
            //
            this.iDSecure.Description = "iDSecure Servidor de interface Web(GUI)";
            this.iDSecure.DisplayName = "Control iD - iDSecure";
            this.iDSecure.ServiceName = "iDSecure";
            this.iDSecure.StartType = ServiceStartMode.Automatic;
            this.iDSecure.AfterInstall += new InstallEventHandler(this.iDSecure_AfterInstall);
            //
            // iDAttendance
            //
            this.iDAttendance.Description = "iDAttendance Servidor de interface Web(GUI)";
            this.iDAttendance.DisplayName = "Control iD - iDAttendance";
            this.iDAttendance.ServiceName = "iDAttendance";
            this.iDAttendance.StartType = ServiceStartMode.Automatic;
            this.iDAttendance.AfterInstall += new InstallEventHandler(this.iDAttendance_AfterInstall);
        }
    }
}
