/*
 * Runs a single HTTP or HTTPS host on a background thread. Start launches Listening, which binds a
 * static content endpoint and probes upward for a free port. It then connects to the database,
 * loads settings, starts the API endpoints and recurring tasks, and blocks on waitRun until Stop
 * signals it. Running, Finish, LastError and requestStop live on the static instance and are read
 * by the static accessors and by Stop. Stop sets requestStop before signalling waitRun, so the
 * finally block in Listening leaves the installed service running. WaitFinish joins the listener
 * thread, so Start must have run first.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using BrileDex.Core.db;
using BrileDex.Core.Hardware;
using BrileDex.Core.Tools;
using BrileDex.Core.Task;

using BrileDex.iDAccess;
using static BrileDex.iDAccess.Device;

using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;


namespace BrileDex.iDSecure
{
	public class LocalWebServer : BaseWebServer
	{
		/// <summary>
		/// The only instance, created when the type loads. Every static member works on it, and the
		/// private constructor prevents others.
		/// </summary>
		static LocalWebServer instance = new LocalWebServer();
		Thread server;
		public Exception LastError { get; private set; }
		public static Exception GetLastError { get { return instance.LastError; } }
		bool isService;
		public bool Running { get; private set; }
		public bool Finish { get; private set; }
		public static bool IsRunning { get { return instance.Running; } }
		public static bool IsFinish { get { return instance.Finish; } }
		/// <summary>
		/// Only Stop sets this. It tells the finally block in Listening that shutdown was
		/// requested, so the installed service is not stopped.
		/// </summary>
		bool requestStop = false;

		private LocalWebServer()
		{
		}

		/// <summary>
		/// Loops forever, forcing a garbage collection every 15 minutes (15 * 60000 ms) and logging
		/// before and after. As a background thread it does not keep the process alive. Start
		/// spawns another one each time it passes its Running check.
		/// </summary>
		public static void gc_thread()
		{
			while (true)
			{
				Thread.Sleep(15 * 60000);
				Tools.Logger.AddLog(Software.ServiceName + " GC @@@");
				LogFile.Info(Software.ServiceName + " GC @@@");
				GC.Collect();
				Tools.Logger.AddLog(Software.ServiceName + " GC !!!");
				LogFile.Info(Software.ServiceName + " GC !!!");
			}
		}

		internal static bool Start(bool isService)
		{
			try
			{
				// Running becomes true only after Listening has started every endpoint. A call
				// made during startup passes this check and replaces the listener thread.
				if (instance.Running)
					return true;

				Thread newT = new Thread(LocalWebServer.gc_thread) { IsBackground = true };

				newT.Start();
				
				Tools.Logger.AddLog(Software.ServiceName + " START");
				LogFile.Info(Software.ServiceName + " START");


				// A listener thread that is still alive, for example one still starting up, is
				// aborted before the new one takes its place.
				if (instance.server != null && instance.server.IsAlive)
					instance.server.Abort();
				instance.Finish = false;
				instance.requestStop = false;
				// The handle must be reset here. If a previous Stop had left it set, the new
				// Listening would pass WaitOne at once and shut down right after starting.
				instance.waitRun.Reset();
				Tools.Logger.AddLog("Listening START");
				LogFile.Info("Listening START");
				instance.isService = isService;
				instance.server = new Thread(instance.Listening) { IsBackground = true,Name = "SRV"};
				instance.server.Start();
				return true;
			}
			catch (Exception ex)
			{
				LogFile.Error(ex, "");
				Logger.AddLog(ex, EventLogEntryType.Error, false);
				return false;
			}
		}

		/// <summary>
		/// Blocks until the listener thread ends. It needs Start to have created that thread.
		/// </summary>
		public static void WaitFinish()
		{
			instance.server.Join();
		}

		internal static void Stop()
		{
			// Only a fully started listener is signalled. A run that is still in startup is left
			// alone.
			if (!instance.Running)
				return;

			try
			{
				Tools.Logger.AddLog("STOP REQUEST");
				LogFile.Info("STOP REQUEST");
				instance.requestStop = true;
				instance.waitRun.Set();
				// Polls every 500 ms. Once t passes 10, that is on the twelfth check (about 6
				// seconds), the thread is aborted and server is set to null, which ends the loop.
				int t = 0;
				while (instance.server != null && instance.server.IsAlive)
				{
					Thread.Sleep(500);
					if (t++ > 10)
					{
						Tools.Logger.AddLog("ABORT REQUEST");
						LogFile.Info("ABORT REQUEST");
						instance.server.Abort();
						instance.server = null;
					}
				}
			}
			catch (Exception) { }
		}
		
		/// <summary>
		/// A manual-reset handle. Listening waits on it once startup is complete, and Stop sets it
		/// to release that wait so the endpoints are closed.
		/// </summary>
		public EventWaitHandle waitRun = new EventWaitHandle(false, EventResetMode.ManualReset);
		
		void Listening()
		{
			try
			{
				LastError = null;
				// A fresh list for each run, so the shutdown loop ends only the endpoints this run
				// started.
				endpoints = new List<MyPoint>();
				
				// KB5066835 WORKAROUND: Windows 11 24H2/25H2 - Forçar HTTP/1.1 para evitar regressão HTTP/2
				// Solução compatível com .NET Framework 4.8 e Windows 11 24H2/25H2
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				// ServicePointManager settings are process-wide and apply to outgoing client
				// requests from this process, including the ping probes below. Together with the
				// line above, they pin TLS 1.2 and turn off 100-Continue and Nagle.
				System.Net.ServicePointManager.Expect100Continue = false; // Desabilitar 100-Continue que pode triggerar HTTP/2
				System.Net.ServicePointManager.DefaultConnectionLimit = 100; // Conexões HTTP/1.1 mais conservadoras
				System.Net.ServicePointManager.UseNagleAlgorithm = false; // Melhor performance para HTTP/1.1
				System.Net.ServicePointManager.MaxServicePointIdleTime = 30000; // 30 segundos
				System.Net.ServicePointManager.CheckCertificateRevocationList = false;

				LogFile.Info("KB5066835 WORKAROUND: ServicePointManager configurado para evitar HTTP/2 (compatível .NET Framework 4.8)");
				Tools.Logger.AddLog("KB5066835 WORKAROUND: Configurações anti-HTTP/2 aplicadas para corrigir regressão Windows 11");
				
				// KB5066835 DEBUG: Log configurações para diagnóstico
				LogFile.Info("KB5066835 DEBUG: ServicePointManager.DefaultConnectionLimit = " + System.Net.ServicePointManager.DefaultConnectionLimit);
				LogFile.Info("KB5066835 DEBUG: ServicePointManager.Expect100Continue = " + System.Net.ServicePointManager.Expect100Continue);
				LogFile.Info("KB5066835 DEBUG: ServicePointManager.UseNagleAlgorithm = " + System.Net.ServicePointManager.UseNagleAlgorithm);
				LogFile.Info("KB5066835 DEBUG: ServicePointManager.MaxServicePointIdleTime = " + System.Net.ServicePointManager.MaxServicePointIdleTime);
				LogFile.Info("KB5066835 DEBUG: ServicePointManager.SecurityProtocol = " + System.Net.ServicePointManager.SecurityProtocol);

				// With SSL, the message, buffer and pool sizes are raised to 0x00FFFFFF
				// (16,777,215 bytes), reader quotas are lifted to int.MaxValue, and transport
				// security is used with no client credentials. Without SSL, only the
				// received-message size is raised.
				if (Config.SSL)
				{
					this.bind = new WebHttpBinding()
					{
						MaxReceivedMessageSize = 0x00FFFFFF,
						MaxBufferSize = 0x00FFFFFF,
						MaxBufferPoolSize = 0x00FFFFFF,
						TransferMode = TransferMode.Buffered,
						UseDefaultWebProxy = false, // KB5066835: Evitar proxy que pode usar HTTP/2
						ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
						{
							MaxStringContentLength = int.MaxValue,
							MaxNameTableCharCount = int.MaxValue,
							MaxBytesPerRead = int.MaxValue,
							MaxArrayLength = int.MaxValue,
							MaxDepth = int.MaxValue
						},
						CrossDomainScriptAccessEnabled = true,
						Security = new WebHttpSecurity()
						{
							Mode = WebHttpSecurityMode.Transport,
							Transport = new HttpTransportSecurity()
							{
								ClientCredentialType = HttpClientCredentialType.None
							}
						}
					};
				}
				else
				{
					this.bind = new WebHttpBinding()
					{
						MaxReceivedMessageSize = 0x00FFFFFF,
						CrossDomainScriptAccessEnabled = true,
						TransferMode = TransferMode.Buffered, // KB5066835 FIX: Força buffer mode para HTTP/1.1
						UseDefaultWebProxy = false // KB5066835: Evitar proxy que pode forçar HTTP/2
					};
				}
				LogFile.Info("KB5066835 FIX: WebHttpBinding configurado com TransferMode=Buffered e UseDefaultWebProxy=false");
				Tools.Logger.AddLog("KB5066835 FIX: Binding forçado para HTTP/1.1");

				// A port above 65535 falls back to 8080. Zero or negative values are not changed
				// here.
				int port = Config.Port;
				if (port > 0xFFFF) {
					Tools.Logger.AddLog("Porta inválida: " + port.ToString());
					LogFile.Warn("Porta inválida: " + port.ToString());
					port = 8080;
				}

				// Carrega arquivos estaticos
  				DateTime start = DateTime.Now;
				// The static content host is bound first because its ping.txt is the probe target.
				// start caps the port search: it gives up after 3 seconds on access-denied errors
				// or 5 seconds on other errors.
				var pointStatic = new MyPoint("", typeof(IContentStatic), typeof(ContentStatic));
				endpoints.Add(pointStatic);
				// Holds the scheme. It is reused later to build the hostname in the device monitor
				// parameters.
				string server = "http://";
				// On HTTP, each failed bind moves on to the next port. The loop ends on the first
				// success, when a time limit throws, or when port reaches 65535.
				while (port < 0xFFFF)
				{
					try
					{
						// Normalmente usado para SSL
						if (Config.SSL)
						{
							string issuedTo = "CN=Control iD Industria e Comercio Ltda. (iDSecure)";
							// The certificate is looked up by its subject name for each attempt,
							// and the scheme switches to https.
							this.certificate = Certificate.LocateCert(issuedTo);
							server = "https://";
						}

						URL = server + Config.AccessIP + ":" + port;

						pointStatic.Start(URL, bind, certificate);

						
						// Testa se pode usar o endereço
						for (int i = 0; i < 10; i++)
						{
							try
							{
								// Every one of the 10 attempts downloads ping.txt and expects a
								// reply starting with "OK". A failed or different reply waits 5
								// seconds. Only the tenth failure is logged, and it does not stop
								// startup, so a host that never answers costs about 50 seconds.
								var cl = new WebClient();
								if (!cl.DownloadString(URL + "/ping.txt").StartsWith("OK"))
									throw new Exception("WEBSERVER FAIL: Outro conteúdo recebido");
							}
							catch (Exception ex)
							{
								if (i == 9)
									LogFile.Info("Arquivos de conteúdo estáticos não foram encontrados" + ex);
								Thread.Sleep(5000);
							}
						}

						Tools.Logger.AddLog("OK " + URL + " STATIC");
						LogFile.Info("OK " + URL + " STATIC");
						
						// Log detalhado do protocolo HTTP negociado
						try {
							// Diagnostics only: logs the client-side service point and the
							// protocol a real request negotiates. Any error here becomes a warning
							// and does not affect the bind.
							var uri = new Uri(URL);
							var servicePoint = System.Net.ServicePointManager.FindServicePoint(uri);
							LogFile.Info("KB5066835 DEBUG: ServicePoint para " + URL + ":");
							LogFile.Info("KB5066835 DEBUG: - ProtocolVersion = " + servicePoint.ProtocolVersion);
							LogFile.Info("KB5066835 DEBUG: - SupportsPipelining = " + servicePoint.SupportsPipelining);
							LogFile.Info("KB5066835 DEBUG: - ConnectionLimit = " + servicePoint.ConnectionLimit);
							LogFile.Info("KB5066835 DEBUG: - MaxIdleTime = " + servicePoint.MaxIdleTime);
							Tools.Logger.AddLog("KB5066835 DEBUG: HTTP Protocol Version = " + servicePoint.ProtocolVersion);
							
							// Teste de conexão real para ver o protocolo negociado
							var request = (HttpWebRequest)WebRequest.Create(URL + "/ping.txt");
							request.Method = "GET";
							request.Timeout = 5000;
							using (var response = (HttpWebResponse)request.GetResponse()) {
								LogFile.Info("KB5066835 DEBUG: Response ProtocolVersion = " + response.ProtocolVersion);
								LogFile.Info("KB5066835 DEBUG: Response StatusCode = " + response.StatusCode);
								LogFile.Info("KB5066835 DEBUG: Response Headers = " + response.Headers);
								Tools.Logger.AddLog("KB5066835 DEBUG: Real Response HTTP Version = " + response.ProtocolVersion);
							}
						} catch (Exception debugEx) {
							LogFile.Warn("KB5066835 DEBUG: Erro ao verificar protocolo HTTP: " + debugEx.Message);
						}
						
						// The first port that binds ends the search.
						break;
					}
					catch (AddressAccessDeniedException ex)
					{
						// With SSL no other port is tried, so access denied fails startup at once.
						if (Config.SSL)
							throw new Exception("Não é possível criar o serviço na porta HTTPS " + Config.Port.ToString() + " provavel falta de direitos!", ex);
						port++;
						// Example: with Config.Port 8080 denied, 8081 is tried next, and so on.
						// Once more than 3 seconds have passed since start, the search throws,
						// naming the configured port.
						if (DateTime.Now.Subtract(start).TotalSeconds > 3)
							throw new Exception("Não é possivel criar o serviço na porta " + Config.Port.ToString(), ex);

						Logger.AddLog(ex, EventLogEntryType.Warning, false);
						LogFile.Error(ex, "");
					}
					catch (Exception ex)
					{
						// When the error text names this port's URL prefix, the netstat output is
						// split into lines. The line after the first one containing ":port" is
						// reported as the program holding the port. With SSL, that report aborts
						// startup.
						if (ex.Message.Contains("https://+:" + port) || ex.Message.Contains("http://+:" + port)) {
							var ssl = Program.Commands_to_iDSecure("netstat.exe", "-ab");

							var result = ssl.Split('\n');
							// The loop stops at Length - 1 so that result[i + 1] is always in
							// range.
							for (int i = 0; i < result.Length - 1; i++)
							{
								if (result[i].Contains(":" + port))
								{
									if (Config.SSL)
										throw new Exception("Programa detectado na porta " + port + ": " + result[i + 1], ex);

									Logger.AddLog("Programa detectado na porta " + port + ": " + result[i + 1], EventLogEntryType.Error, false);
									LogFile.Error(ex, "Programa detectado na porta " + port + ": " + result[i + 1]);
									break;
								}
							}
						}

						if (Config.SSL)
							throw new Exception("Não é possivel criar o serviço na porta HTTPS " + Config.Port.ToString(), ex);
						port++;
						if (DateTime.Now.Subtract(start).TotalSeconds > 5)
							throw new Exception("Não é possivel criar o serviço na porta " + Config.Port.ToString(), ex);

						Logger.AddLog(ex, EventLogEntryType.Warning, false);
						LogFile.Error(ex, "");
					}
				}
				// Logged only when the search moved away from the configured port.
				if (Config.Port != port)
				{
					Logger.AddLog("Redefinida porta para conexão: " + port.ToString());
					LogFile.Info("Redefinida porta para conexão: " + port.ToString());
				}

				// Conecta ao banco de dados
				while (true)
				{
					// Retries every 5 seconds until the check passes. When not running as a
					// service, the first failure aborts startup instead.
					if (Program.ConnectDatabaseAndCheck())
					{
						break;
					}
					else
					{
						if (!isService)
							throw new Exception("Não foi possível conectar ao banco de dados");
					}

          Thread.Sleep(5000);
        }

				// Verifica licença
				License.Get();

				// Carrega configurações do banco de dados
				Config.VisitorTime = ConfigNamesValues.Get<int>(NameValues.VisitorTime);
				// Devices are pointed at this host's api/notification path on the bound port. 3000
				// is passed as the fallback request timeout.
				Core.Hardware.GenericACFW.MonitorParameters = new ConfigMonitor() { hostname = server + Config.AccessIP, port = port.ToString(), request_timeout = Config.Values[Parameters.AccessEventsClientTimeout, 3000].ToString(), path = "api/notification" };

				Config.VerificationMode = ConfigNamesValues.Get<int>(NameValues.VerificationMode);
				Config.UseREP = Config.Values[Parameters.UseREP, false];

				// Start EndPoints
				StartEndPont("/api/login",typeof(IServerJWT), typeof(ServerJWT));
				StartEndPont("/api/license",typeof(ILicenseServices), typeof(WebLicense));
				StartEndPont("/api/util",typeof(IUtilServices), typeof(UtilServices));
				StartEndPont("/api/tool",typeof(IToolServices), typeof(ToolServices));
				StartEndPont("/api/help",typeof(IHelpServices), typeof(HelpServices));

				// Ponto de acesso DGUARD.
				StartEndPont("/api/dguardintegration", typeof(IDGuardServices), typeof(BrileDex.Core.db.DGuard));
				
				// Pontos de acesso de carga
				StartEndPont("/api/operator", typeof(IDALWebAPI<Operators>), typeof(DALWebAPI<Operators>));
				StartEndPont("/api/operatorTypes", typeof(IDALWebAPI<OperatorTypes>), typeof(DALWebAPI<OperatorTypes>));
				StartEndPont("/api/changeLogs", typeof(IDALWebAPI<ChangeLogs>), typeof(DALWebAPI<ChangeLogs>));

				// Ponto de acesso de maior importancia
				StartEndPont("/api/notification",typeof(INotification), typeof(NotifyServices));

				// Pontos de acesso acessórios
				StartEndPont("/api/report", typeof(IReportServices), typeof(ReportServices));
				StartEndPont("/api/printer", typeof(IPrinterServices), typeof(PrinterServices));
				StartEndPont("/api/qrcode", typeof(IQRCodeServices), typeof(QRCodeServices));

				// Pontos de acesso de configuração
				StartEndPont("/api/identificationRules", typeof(IDALWebAPI<IdentificationRules>), typeof(DALWebAPI<IdentificationRules>));
				StartEndPont("/api/identificationModes", typeof(IDALWebAPI<IdentificationModes>), typeof(DALWebAPI<IdentificationModes>));
				StartEndPont("/api/userTypes", typeof(IDALWebAPI<UserTypes>), typeof(DALWebAPI<UserTypes>));
				StartEndPont("/api/fieldsconfig", typeof(IDALWebAPI<ConfigFields>), typeof(DALWebAPI<ConfigFields>));
				StartEndPont("/api/fieldsvalues", typeof(IDALWebAPI<ConfigFieldsValues>), typeof(DALWebAPI<ConfigFieldsValues>));
				StartEndPont("/api/adfields", typeof(IDALWebAPI<ADFields>), typeof(DALWebAPI<ADFields>));

				// Pontos de acesso opcionais
				ModuleAccess.Start(this);
				Time.ModuleTime.Start(this);

				// Libera acesso
				ContentStatic.OffLine = false;
				this.Running = true;
				
				Thread.Sleep(1000);

				// Tarefas extra do sistema
				SyncTask.AddTask("update", TimeSpan.FromHours(6.0), new WaitCallback(Software.CheckUpdate), null, null, false, false);
				SyncTask.AddTask("time", TimeSpan.FromHours(6.0), new WaitCallback(Clock.SyncTime), null, null, false, false);
				SyncTask.AddTask("clearExpiredCards", TimeSpan.FromMinutes(30.0), new WaitCallback(SyncAlloc.ClearExpiredVisitorCards), null, null, false, false);
				if (DAL.IsMySql) {
					SyncTask.AddTask("CheckMySQLConnections", TimeSpan.FromHours(1.0), new WaitCallback(KillMySQLConnections.KillConnections), null, null, false, false);
				}
				if (Config.Mode == OnlineMode._IP)
					SyncTask.AddTask("convertTemplates", TimeSpan.FromHours(24.0), new WaitCallback(db.Templates.ConvertTemplates), null, null, false, false);
				
				// Tarefa diária de manutenção e backup
				SyncTask.AddTask("dailyExecsBackup", TimeSpan.FromMilliseconds(0), new WaitCallback(DailyExecs.DailyTask), null, null, false, false);
				
				// Importa usuarios pré-cadastrados
				int secondsTimeImportUsers = ConfigNamesValues.Get<int>(NameValues.ImportUserPeriod);

				// Example: a stored 0 writes 86400 back and uses 86400. A stored 30 uses 86400 for
				// this run but keeps 30 stored. A stored 3600 imports hourly.
				if (secondsTimeImportUsers == 0 ) // Zerado? definir padrão.
					ConfigNamesValues.Set(NameValues.ImportUserPeriod, 60 * 60 * 24, 0);
				if (secondsTimeImportUsers < 60) // Menor que 60 segundos cai pra 24h
					secondsTimeImportUsers = 60 * 60 * 24;
				
				SyncTask.AddTask("importUsers", TimeSpan.FromSeconds(secondsTimeImportUsers), new WaitCallback(ImportUsers.Execute), null, null, false, false);

				//Sincroniza todos os contadores
				Counters.DoCounters();

				Logger.AddLog("SERVER: START OK", EventLogEntryType.SuccessAudit, true);
				LogFile.Info("SERVER: START OK");
				
				// Mantém o serviço ligado até o pedido de parada
				waitRun.WaitOne();

				// Reached after Stop sets waitRun. Each endpoint started by this run is ended.
				Running = false;

				foreach (MyPoint ep in endpoints)
					ep.End();

				Logger.AddLog("SERVER: END", EventLogEntryType.SuccessAudit, true);
			}
			catch (ThreadAbortException)
			{
				// Reached when Start or Stop aborts this thread. The runtime rethrows the abort
				// after this handler, but the finally block still runs.
				Logger.AddLog("SERVER: ABORT", EventLogEntryType.Warning, true);
			}
			catch (Exception ex)
			{
				// Kept so callers can read it through GetLastError after the thread ends.
				LastError = ex;
				Logger.AddLog(new Exception("SERVER: ERRO " + ex.Message, ex), EventLogEntryType.Error, true);
				LogFile.Error(ex, "");
			}
			finally
			{
				Running = false;
				Finish = true;
				SyncTask.Stop();
				// An exit that Stop did not request, while running as a service, also stops the
				// installed service.
				if (isService && !requestStop)
					ServerInstaller.Stop();
			}
		}
	}
}
