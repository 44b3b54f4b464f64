using System;
using System.IO;
using System.Reflection;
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
			Software.ExePath = AppDomain.CurrentDomain.BaseDirectory;
			Software.VersionSW = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Software.ServiceName = "iDSecure";
			Logger.Init(Path.Combine(Software.ExePath, "iDSecure.log"), Software.ServiceName);
			License.Path = Path.Combine(Software.ExePath, "license.json");
			Fotos.Path = Path.Combine(Software.ExePath, "images") + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(Fotos.Path);
			return ConnectDatabaseAndCheck() ? 0 : 1;
		}

		/// <summary>
		/// Conecta ao banco configurado em config.xml (SQLite por padrão) e cria/atualiza as tabelas
		/// </summary>
		internal static bool ConnectDatabaseAndCheck()
		{
			try
			{
				string type = Config.Values[Parameters.dbType, "sqlite"].ToLower();
				if (!DAL.GenerateProviderConnection(type, Config.Values[Parameters.dbPath, Path.Combine(Software.ExePath, "iDSecure.sqlite")],
					Config.Values[Parameters.dbServer, "localhost"], Config.Values[Parameters.dbSchema, "acesso"], Config.Values[Parameters.dbUser, "root"],
					new Encrypter { Encrypted = Config.Values[Parameters.dbEncryptedPassword, ""] }.Decrypted, Config.Values[Parameters.dbParameters, ""],
					Config.Values[Parameters.dbPort, "3306"], out string pv, out string cn))
					throw new Exception("Tipo de banco de dados desconhecido: " + type);
				DAL.Configure(cn, pv);
				DAL.CheckTables();
				ModuleTime.CheckDB();
				Config.LoadConfiguration();
				return true;
			}
			catch (Exception ex)
			{
				Logger.AddLog(ex, System.Diagnostics.EventLogEntryType.Error, false);
				LogFile.Error(ex, "Erro ao conectar ao banco de dados");
				return false;
			}
		}
	}
}
