using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Time;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure
{
	/// <summary>
	/// Início do servidor: caminhos, log, configuração e banco de dados
	/// </summary>
	public static class Program
	{
		static int Main(string[] args)
		{
			// No Mono cada ponto WCF hospedado (~56) prende duas threads do pool à espera de conexões e pedidos; com o mínimo padrão (1 por núcleo) o pool cresce devagar e nada é atendido no primeiro minuto
			ThreadPool.GetMinThreads(out _, out int io); ThreadPool.SetMinThreads(128, io);
			// Must run first: the log, license, photo and backup paths below are all built from
			// Software.ExePath.
			DetectEXE();
			Logger.Init(Path.Combine(Software.ExePath, "iDSecure.log"), Software.ServiceName);
			License.Path = Path.Combine(Software.ExePath, "license.json");
			Fotos.Path = Path.Combine(Software.ExePath, "images") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Fotos.Path);
			// Trailing slashes are trimmed and one separator is added, so "/data/bk/" and
			// "/data/bk" both become "/data/bk/" on Linux.
			Backup.Path = Config.Values[Parameters.dbBackupPath, Path.Combine(Software.ExePath, "backup")].TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Backup.Path);

			// Iniciado pelo gerenciador de serviços (no Mono UserInteractive é sempre false: o mono-service executa o exe em outro AppDomain)
			if (!Environment.UserInteractive && (Type.GetType("Mono.Runtime") == null || !AppDomain.CurrentDomain.IsDefaultAppDomain()))
			{
				ServiceBase.Run(new ServerService());
				// The exit code is 1 whenever the web server recorded an error.
				return LocalWebServer.GetLastError == null ? 0 : 1;
			}

			// Início pelo console; Ctrl+C encerra
			Console.CancelKeyPress += (sender, e) =>
			{
				// Cancelling only while the server runs lets the first Ctrl+C stop it cleanly.
				// Once it has stopped, Ctrl+C ends the process at once.
				e.Cancel = LocalWebServer.IsRunning;
				LocalWebServer.Stop();
			};
			// Stays 1 when the server fails to start.
			int code = 1;
			if (LocalWebServer.Start(false))
			{
				LocalWebServer.WaitFinish();
				code = LocalWebServer.GetLastError == null ? 0 : 1;
			}

			// a thread de GC do servidor não termina sozinha
			Environment.Exit(code);
			return code;
		}

		/// <summary>
		/// Caminho, versão e nome do serviço a partir do executável (o instalador do serviço não passa pelo Main)
		/// </summary>
		internal static void DetectEXE()
		{
			Assembly exe = Assembly.GetExecutingAssembly();
			Software.ExePath = Path.GetDirectoryName(exe.Location) + Path.DirectorySeparatorChar;
			Software.VersionSW = exe.GetName().Version.ToString(3);
			Software.ServiceName = "iDSecure";
		}

		/// <summary>
		/// Executa um programa externo e devolve o que ele escreveu na saída ("" se não puder ser executado)
		/// </summary>
		internal static string Commands_to_iDSecure(string exe, string args)
		{
			try
			{
				using (Process process = new Process())
				{
					process.StartInfo = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
					process.Start();
					// All of standard output is read before WaitForExit. Waiting first would hang
					// if the child filled the pipe buffer and blocked on its next write.
					string output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					return output;
				}
			}
			catch (Exception ex)
			{
				Logger.AddLog("Não foi possível executar " + exe + ": " + ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Conecta ao banco configurado em config.xml (SQLite por padrão) e cria/atualiza as tabelas
		/// </summary>
		internal static bool ConnectDatabaseAndCheck()
		{
			try
			{
				string type = Config.Values[Parameters.dbType, "sqlite"].ToLower();
				// Defaults when config.xml lacks a key: an SQLite file next to the exe, server
				// "localhost", schema "acesso", user "root" and port 3306. A false return means
				// the type is unknown.
				if (!DAL.GenerateProviderConnection(type, Config.Values[Parameters.dbPath, Path.Combine(Software.ExePath, "iDSecure.sqlite")],
					Config.Values[Parameters.dbServer, "localhost"], Config.Values[Parameters.dbSchema, "acesso"], Config.Values[Parameters.dbUser, "root"],
					new Encrypter { Encrypted = Config.Values[Parameters.dbEncryptedPassword, ""] }.Decrypted, Config.Values[Parameters.dbParameters, ""],
					Config.Values[Parameters.dbPort, "3306"], out string pv, out string cn))
					throw new Exception("Tipo de banco de dados desconhecido: " + type);
				// Order matters: the connection is configured before the tables are checked, and
				// configuration is loaded only after every table check.
				DAL.Configure(cn, pv);
				DAL.CheckTables();
				Access.ModuleAccess.CheckDB();
				ModuleTime.CheckDB();
				Config.LoadConfiguration();
				return true;
			}
			catch (Exception ex)
			{
				// Any failure, including an unknown type, is logged and reported as false. Nothing
				// is thrown to the caller.
				Logger.AddLog(ex, System.Diagnostics.EventLogEntryType.Error, false);
				LogFile.Error(ex, "Erro ao conectar ao banco de dados");
				return false;
			}
		}
	}
}
