/*
 * Background jobs and the web layer of the service. Software holds process-wide version and path
 * values, checks remote text files for newer software and firmware, and downloads and unpacks
 * firmware under www/FW before picking the local firmware version. SyncAlloc and Clock hold
 * callbacks with the TimerCallback signature: they clear expired visitor credentials, push
 * employer data to devices and set device clocks. MyPoint opens one WebServiceHost per API path
 * under a shared base URL, and BaseWebServer keeps those endpoints. ContentStatic serves files
 * from www plus diagnostic and image routes. Software.ExePath must be set first, because firmware
 * and static paths are built from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel.Description;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.ServiceModel.Web;
using System.ServiceModel.Dispatcher;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.ObjectModel;
using System.Threading;
using System.Text.RegularExpressions;
using System.IO.Pipes;
using System.Net;
using System.Text;
using BrileDex.iDSecure.db;
using Devices = BrileDex.iDSecure.db.Devices;
using BrileDex.iDSecure.Tools;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using BrileDex.iDAccess;

namespace BrileDex.iDSecure
{
    public static class Software
    {
        /// <summary>
        /// The setters are internal, so only this assembly assigns these values; ServiceName stays
        /// "?" until it is set.
        /// </summary>
        public static string ServiceName { get; internal set; } = "?";
        /// <summary>
        /// The firmware version chosen by CheckFW from the local V&lt;x.y.z&gt; folders; it is null
        /// until a folder is accepted.
        /// </summary>
        public static string VersionFW { get; internal set; }
        /// <summary>
        /// The running software version, compared with the first line of the remote version file.
        /// </summary>
        public static string VersionSW { get; internal set; }
        public static string ExePath { get; internal set; }

        /// <summary>
        /// Verifica se existe atualizações no software e no firmware das catracas
        /// </summary>
        public static void CheckUpdate(object state)
        {
            BrileDex.Core.Tools.LogFile.Info("");
            // The software check catches its own errors, so a network failure there does not stop
            // the firmware check.
            CheckSWiDSecure();
            CheckFW();
        }

        /// <summary>
        /// Verifica se existem atualizações do software, na web
        /// </summary>
        static void CheckSWiDAttendance()
        {
            try
            {
                WebClient client = new WebClient();
                byte[] ret = client.DownloadData("https://updates.example/suporte/idattendance/versao.txt");

                string[] lines = Encoding.ASCII.GetString(ret).Replace("\r", "").Split('\n');
                if (lines.Length >= 2 && !Util.VersionValid(lines[0], VersionSW))
                {
                    UtilNotify.Set("update", "Há uma nova versão do iDAttendance", 0, lines[1]);
                }
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao verificar atualizações do software: " + e.Message);
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao verificar atualizações do software");
            }
        }
        /// <summary>
        /// Verifica se existem atualizações do software, na web
        /// </summary>
        static void CheckSWiDSecure()
        {
            try
            {
                WebClient client = new WebClient();
                byte[] ret = client.DownloadData("https://updates.example/suporte/idsecure/versao.txt");

                // Same flow as CheckSWiDAttendance, for a different remote file and notification
                // text.
                string[] lines = Encoding.ASCII.GetString(ret).Replace("\r", "").Split('\n');
                if (lines.Length >= 2 && !Util.VersionValid(lines[0], VersionSW))
                {
                    UtilNotify.Set("update", "Há uma nova versão do iDSecure", 0, lines[1]);
                }
        }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao verificar atualizações do software: " + e.Message);
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao verificar atualizações do software");
    }
        }

        /// <summary>
        /// Verifica se existe atualização do firmware e baixa
        /// </summary>
        static void CheckFW()
        {
            // The trailing separator is needed because DownloadFW builds its paths by plain
            // concatenation, as in cPathFW + "V" + version.
            string strPathFW = Path.Combine(Software.ExePath, "www", "FW") + Path.DirectorySeparatorChar;
            DirectoryInfo di = new DirectoryInfo(strPathFW);
            // The folder is created outside the try so the local scan below can list it even when
            // the download fails; an error at this point is not caught here.
            if (!di.Exists)
            {
                di.Create();
            }
            try
            {
                WebClient client = new WebClient();
                byte[] ret = client.DownloadData("https://updates.example/idaccess/latest_version"); // solicita a ultima versão disponível

                // CR, LF and surrounding spaces are removed so the text can be compared with
                // folder names such as "V1.2.3".
                string strLastV = Encoding.ASCII.GetString(ret).Replace("\r", "").Replace("\n", "").Trim(); // tira caracteres estranhos
                // The pattern is unanchored, so it only requires a digits.digits.digits run
                // somewhere in the text. A download starts only when no matching V folder exists
                // yet.
                if (Regex.IsMatch(strLastV, @"\d+\.\d+\.\d+") && !ExistFW(strLastV)) // verifica se o texto não tem caracteres estranhos
                {
                    DownloadFW(strPathFW, strLastV);
                }
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao verificar atualizações de fimware: " + e.Message);
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao verificar atualizações de fimware");
            }
            try
            {
                // This scan runs whether or not the download succeeded. It walks every V<x.y.z>
                // folder and replaces VersionFW whenever it is null or Util.VersionValid(current,
                // candidate) is true, so the result depends on folder order and that comparison.
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    if (Regex.IsMatch(dir.Name, @"V\d+\.\d+\.\d+"))
                    {
                        // Substring(1) drops the leading "V", turning "V1.2.3" into "1.2.3".
                        string strVerFW = dir.Name.Substring(1);
                        if (VersionFW == null || Util.VersionValid(VersionFW, strVerFW))
                        {
                            // VersionFW is assigned inside the log expression; the next line
                            // assigns the same value again.
                            Logger.AddLog("ACFW: " + (VersionFW = strVerFW));
                            BrileDex.Core.Tools.LogFile.Info("ACFW: " + (VersionFW = strVerFW));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao procurar atualizações de fimwares locais: " + e.Message);
                BrileDex.Core.Tools.LogFile.Error(e, "Erro ao procurar atualizações de fimwares locais: ");
            }
        }

        /// <summary>
        /// Verifica se o arquivo fw já foi baixado
        /// </summary>
        public static Boolean ExistFW(string cVersion)
        {
            DirectoryInfo di = new DirectoryInfo(Path.Combine(Software.ExePath, "www", "FW"));
            string cSearch = "V" + cVersion;

            // A search pattern without wildcards matches the folder name exactly, so this is true
            // only when one folder named V<version> exists.
            return di.GetDirectories(cSearch).Length == 1; // só pode haver 1 arquivo
        }

        /// <summary>
        /// Baixa o firmaware 
        /// </summary>
        /// <param name="cPathFW">Pasta onde está o firmware</param>
        /// <param name="cLastVersion">Versão a ser baixada. ex.:1.0.1</param>
        private static void DownloadFW(string cPathFW, string cLastVersion)
        {
            DirectoryInfo di = new DirectoryInfo(cPathFW);
            // For version 1.2.3 the zip is "ACFW_V1.2.3.zip" in the FW folder, and it unpacks into
            // folder "V1.2.3".
            string cZip = "ACFW_V" + cLastVersion + ".zip";   // nome do arquivo na web
            string cPathUnzip = cPathFW + "V" + cLastVersion; // onde será descompactado
            string cPathStore = cPathFW + cZip;               // onde será gravado

            try
            {
                WebClient client = new WebClient();
                // An already downloaded zip is reused, so a retry after a failed unpack does not
                // download it again.
                if (di.GetFiles(cZip).Length == 0) // verifica se já foi baixado
                {
                    client.DownloadFile("https://updates.example/idaccess/" + cZip, cPathStore);// faz o download do firmware
                    UtilNotify.Set("update", BrileDex.Core.Resources.Localization.Translate("NovaVersaoFirmware") + cLastVersion, -1, null);
                }
                string cZipName = "V" + cLastVersion;
                // The outer zip holds an inner V<version>.zip; both are unpacked into the same
                // folder, and the inner file is deleted afterwards.
                if (di.GetDirectories(cZipName).Length == 0) // verifica se já foi descompactado
                {
                    ZipFile.ExtractToDirectory(cPathStore, cPathUnzip); // descompacta
                    string cFWRan = Path.Combine(cPathUnzip, "V" + cLastVersion + ".zip");
                    ZipFile.ExtractToDirectory(cFWRan, cPathUnzip); // descompacta o aquivo
                    File.Delete(cFWRan); // remove o arquivo que era pra estar no pack...
                }
            }
            catch (Exception e)
            {
                Logger.AddLog(e, EventLogEntryType.Error, false);
                BrileDex.Core.Tools.LogFile.Error(e, "");
                // remove possíveis tentativas que de erro que ficaram pendente.
                if (File.Exists(cPathStore))
                {
                    File.Delete(cPathStore);
                }
                string cFWRan = Path.Combine(cPathUnzip, "V" + cLastVersion + ".zip");
                if (File.Exists(cFWRan))
                {
                    File.Delete(cFWRan);
                }
                if (Directory.Exists(cPathUnzip))
                {
                    Directory.Delete(cPathUnzip, true);
                }
            }
        }

        /// <summary>
        /// Retorna o primeiro MacAddress encontrado na maquina
        /// </summary>
        public static string ReadFirstMacAddress()
        {
            // Takes the first interface that is Up and has a non-empty physical address, in the
            // order GetAllNetworkInterfaces returns them, or null when there is none.
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.GetPhysicalAddress().ToString() != "")
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
        }

        /// <summary>
        /// Retorna todos os macAddress disponíveis na máquina
        /// </summary>
        public static string[] ReadAllMacAddress()
        {
            // Unlike ReadFirstMacAddress, this keeps Up interfaces whose physical address string
            // is empty.
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .ToArray();
        }

        /// <summary>
        /// Verifica se o macAddress informado existe na máquina
        /// </summary>
        public static bool IsValidMacAddress(string mac)
        {
            // The comparison is exact and case-sensitive against PhysicalAddress.ToString output,
            // which is uppercase hex without separators, e.g. "001122AABBCC".
            string[] macs = ReadAllMacAddress();
            foreach (string m in macs)
            {
                if (m == mac)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class SyncAlloc // Sincronismo de Alocar Pendencias
    {
        /// <summary>
        /// Limpa as credenciais dos Visitantes expirados
        /// </summary>
        public static void ClearExpiredVisitorCards(Object state)
        {
            try
            {
                // Cards are deleted only in Cluster mode or when the ExpireVisitorsCards option is
                // on. The biometric removal below runs in every mode.
                if (Config.Mode == iDAccess.Device.OnlineMode.Cluster || ConfigNamesValues.Get<bool>(NameValues.ExpireVisitorsCards))
                {
                    DAL.ExecuteNonQuery("DELETE FROM Cards WHERE idUser IN (SELECT id FROM Users WHERE idType = 1 AND dateLimit < @value1)", DateTime.Now);
                }
                // Visitors are users with idType 1 whose dateLimit is earlier than now.
                long[] visitors = DAL.ToArray<long>("SELECT id FROM Users WHERE idType = 1 AND dateLimit < @value1", DateTime.Now);
                foreach (long v in visitors)
                {
                    // The null-conditional call skips the removal when the identification engine
                    // has not been created.
                    BrileDex.Core.Innovatrics.cidIdentification?.RemoveUser(v);
                }
            }
            catch (Exception ex) {
                // One failure ends the whole pass: it is logged as a warning and the remaining
                // visitors wait for the next call.
                Logger.AddLog(ex, EventLogEntryType.Warning, false);
            }
        }

        /// <summary>
        /// Envia os dados do empregador (configurações) para os REPs
        /// </summary>
        public static void SyncEmployer(Object state)
        {
            try
            {
                // The employer settings are read once and then sent unchanged to each matching
                // device.
                string name = ConfigNamesValues.Get<string>(NameValues.EmployerName);
                int documentType = ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType);
                long documentNumber = ConfigNamesValues.Get<long>(NameValues.EmployerDocumentNumber);
                string address = ConfigNamesValues.Get<string>(NameValues.EmployerAddress);
                long responsibleCpf = ConfigNamesValues.Get<long>(NameValues.EmployerResponsibleCpf);
                foreach (Devices dev in DAL.List<Devices>())
                {
                    if (dev.Modelo == DeviceModels.iDClass || dev.Modelo == DeviceModels.iDX)
                    {
                        // Each device has its own try, so one unreachable device does not stop the
                        // rest.
                        try
                        {
                            string info;
                            // When the send returns false, info holds the message and the device
                            // name is appended to it in the log.
                            if (!dev.Hardware.SendEmployer(name, documentType, documentNumber, address, responsibleCpf, out info))
                                Logger.AddLog(info + dev.name);
                        }
                        catch (Exception ex) {
                            Logger.AddLog(ex, EventLogEntryType.Warning, false);
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.AddLog(ex, EventLogEntryType.Warning, false);
            }
        }
        public static Mutex mut = new Mutex();
    }

    public class Clock // Sincronismo de Relogio
    {
        /// <summary>
        /// Ajusta o relógio de todos os disp Devices -> Ecatracas -> Ecatracas,
        /// chamada pelo método que inicia o servico e pelo de setTime -> SyncTask
        /// </summary>
        public static void SyncTime(Object state)
        {
            try
            {
                BrileDex.Core.Tools.LogFile.Info("");
                // For each device, this sets the clock to the local time, reads the firmware
                // version and stores it when it differs from the saved one.
                List<Devices> ies = DAL.List<Devices>();
                for (int i = 0; i < ies.Count; i++)
                {
                    try
                    {
                        // Devices whose Hardware.Instance is not a Device are skipped.
                        Device ia = ies[i].Hardware.Instance as Device;
                        if (ia != null)
                        {
                            ia.SetSystemTime(DateTime.Now);
                            Logger.AddLog("HORÁRIO AJUSTADO: " + ies[i].name);
                            InformationResult info = ia.SystemInformation();
                            if (ies[i].versao != info.version)
                            {
                                Logger.AddLog("VERSÃO AJUSTADA: " + ies[i].name + " - " + info.version);
                                // The device id is concatenated into the text, while the version
                                // is bound as @value1.
                                DAL.ExecuteNonQuery("UPDATE Devices SET versao=@value1 WHERE id=" + ies[i].id.ToString(), info.version);
                            }
                        }
                    }
                    catch (Exception) { }//se a primeira não funcionar ignora e vai para a próxima, se deu erro ignora...
                }
            }
            catch (Exception) { }//se a primeira não funcionar ignora e vai para a próxima, se deu erro ignora...
        }
    }

    /// <summary>
    /// usada para pegar os pontos da API exposto pelo middleware
    /// </summary>
    public class MyPointMiddlewareBehavior : IServiceBehavior
    {
        public void Validate(ServiceDescription description, ServiceHostBase serviceHostBase)
        { }
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        { }
        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase serviceHostBase)
        {
            // Every endpoint of every channel dispatcher gets its own inspector, so all replies
            // from the host carry the header.
            foreach (ChannelDispatcherBase channel in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher channelDispatcher = channel as ChannelDispatcher;
                foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(new MyPointMiddleware());
                }
            }
        }
    }
    /// <summary>
    /// Permite adicionar um atributo ao cabeçalho da resposta da API
    /// </summary>
    public class MyPointMiddleware : IDispatchMessageInspector
    {
        /// <summary>
        /// Nothing is inspected on receive; the null state is what BeforeSendReply receives.
        /// </summary>
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext context)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object state)
        {
            // The header collection belongs to the HttpResponseMessageProperty, so the property is
            // created when the reply has none.
            if (!reply.Properties.ContainsKey("httpResponse"))
            {
                reply.Properties.Add("httpResponse",
                    new HttpResponseMessageProperty());
            }

            (reply.Properties["httpResponse"] as HttpResponseMessageProperty).Headers.Add("Strict-Transport-Security", "max-age=31536000; includeSubdomains");
        }
    }

    public class MyPoint
    {
        public string Path;                         // path relativo ex.:"WebNotify"
        public Type ImplementedContract;            // Interface que implementa ex.: typeof(IWebNotify)
        public Type ServiceType;                    // Tipo da classe real que deve ser usada para criar os objetos que respondem as chamadas

        /// <summary>
        /// host is null while the endpoint is stopped.
        /// </summary>
        WebServiceHost host;

        public MyPoint(string pathRelative, Type tpInterface, Type tpHost)
        {
            Path = pathRelative;
            ImplementedContract = tpInterface;
            ServiceType = tpHost;
        }

        public void Start(string baseURL, WebHttpBinding binding, X509Certificate2 certificate)
        {
            // Stopping first lets Start be called again to restart with a new binding or
            // certificate without leaving the old host open.
            End();

            host = new WebServiceHost(ServiceType);
            if (certificate != null)
            {
                host.Credentials.ServiceCertificate.Certificate = certificate;
            }

            // The HSTS inspector is added only when Config.SSL is on.
            if (Config.SSL)
            {
                host.Description.Behaviors.Add(new MyPointMiddlewareBehavior());
            }

            // The address is baseURL + Path with no separator added, so the base URL must end with
            // "/" for a path such as "WebNotify".
            host.AddServiceEndpoint(ImplementedContract, binding, baseURL + Path);
            host.Open();

            Logger.AddLogDetail("WEB-API HOST " + Path + "/");
            BrileDex.Core.Tools.LogFile.Info("WEB-API HOST " + Path + "/");
        }

        public void End()
        {
            // End does nothing when no host is running, so a second call has no effect.
            if (host == null)
                return;

            // Errors from Close are ignored, and host is cleared either way.
            try { host.Close(); }
            catch (Exception) { }
            host = null;
        }
    }

    public class BaseWebServer
    {
        protected string URL;                               // URL base ex: http://localhost:9000/Url_base
        protected WebHttpBinding bind;                      // Tipo do binding: WebHttpBinding 
        protected X509Certificate2 certificate;             // Necessário apenas quando ele rodar com SSL (HTTPS)
        protected List<MyPoint> endpoints;                  // Lista de todos os pontos anexados para serem usados

        /// <summary>
        /// Usada para Adicionar uma nova fonte de API a um servico ja em execução
        /// Exe: No SmartInner do é usado para adicionar o IWeb
        /// </summary>
        /// <param name="path">pasta em que o recurso ficara disponivel (suba-pasta da URL base</param>
        /// <param name="tpInterface">interface que define o WEB-API, todos os métodos dessa interface aparecerão no WEB-API escolhido</param>
        /// <param name="tpHost">tipo da classe que implementa a interface anterior</param>
        public void StartEndPont(string path, Type tpInterface, Type tpHost)
        {
            // endpoints, URL, bind and certificate must already be set by the server before this
            // is called; the new point is kept in the list and started at once.
            MyPoint mp = new MyPoint(path, tpInterface, tpHost);
            endpoints.Add(mp);
            mp.Start(URL, bind, certificate);
        }
    }

    /// <summary>
    /// Classe que serve arquivos estáticos para as paginas
    /// </summary>
    public class ContentStatic : IContentStatic
    {
        public static List<Thread> listThreads = new List<Thread>();

        /// <summary>
        /// OffLine selects which page an empty request receives.
        /// </summary>
        public static bool OffLine = true;

        /// <summary>
        /// Retorna os <b>Bytes</b> do endereço informado
        /// </summary>
        /// <param name="content">Path relativo ao dominio do host do webserver</param>
        /// <returns>Bytes do conteúdo</returns>
        public System.IO.Stream StaticContent(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                if (OffLine)
                {
                    content = "offline.html";
                }
                else
                {
                    content = "index.html";
                }
            }
            
            // The path is ExePath + "www" with no separator added, so ExePath must end with a
            // separator.
            string locPath = Software.ExePath + "www" + Path.DirectorySeparatorChar + content;
            try
            {
                string ext = Path.GetExtension(locPath);
                string cType = "";
                // With an extension, the type comes from ContentTypes.Get, and a null from it
                // stops the file branch below. Without an extension, FW downloads get no content
                // type and every other path is treated as a frontend route served as text/html.
                if (ext != "")
                {
                    cType = ContentTypes.Get(ext);
                }
                else if (locPath.Contains("/FW/"))
                {
                    cType = "";
                }
                else
                {
                    // Qualquer caminho que não tiver extensão são rotas do frontend, no index.html
                    cType = "text/html";
                }

                OutgoingWebResponseContext ctx = WebOperationContext.Current.OutgoingResponse;
                // Informa para o cliente não manter cache algum para manter a sincronia com o frontend
                ctx.Headers.Add(HttpResponseHeader.CacheControl, "no-cache, no-store");
                ctx.Headers.Add(HttpResponseHeader.Expires, "0");

                // Access is checked only for the log, threads and syncs routes; every other path
                // is treated as OK here.
                HttpStatusCode access = IsDiagnosticRoute(content) ? DiagnosticAccess() : HttpStatusCode.OK;

                // An existing file under www takes precedence over every route below. IsInsideWww
                // rejects any path that resolves outside www, such as one containing "..".
                if (File.Exists(locPath) && cType != null && IsInsideWww(locPath))
                {
                    if (cType != "") ctx.ContentType = cType;
                    ctx.StatusCode = HttpStatusCode.OK;
                    return File.Open(locPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                else if (access != HttpStatusCode.OK)
                {
                    ctx.ContentType = "text/plain";
                    ctx.StatusCode = access;
                    return new MemoryStream(Encoding.UTF8.GetBytes(access.ToString()));
                }
                else if (IsLogRoute(content))
                {
                    ctx.ContentType = "text/plain";
                    ctx.StatusCode = HttpStatusCode.OK;
                    // The route text decides the output. "log" gives Logger.StatusLog,
                    // "log-detail" toggles Logger.Detail, and "log-sql" toggles DAL.logDetail and
                    // sets Logger.Detail to the same value. "log-42" returns the log of device 42,
                    // and "log-x" returns "invalid". Text with more than one dash, e.g. "log-a-b",
                    // falls back to StatusLog.
                    String[] items = content.Split('-');
                    String strData;
                    if (items.Length == 2)
                    {
                        if (items[1].Contains("detail"))
                        {
                            Logger.Detail = !Logger.Detail;
                            strData = "Logger.Detail: " + Logger.Detail;
                        }
                        else if (items[1].Contains("sql"))
                        {
                            DAL.logDetail = !DAL.logDetail;
                            strData = "Logger.Detail + SQL: " + DAL.logDetail;
                            Logger.Detail = DAL.logDetail;
                        }
                        else
                        {
                            long devId = Util.GetLong(items[1], 0);
                            if (devId > 0) strData = Devices.GetLog(devId);
                            else strData = "invalid";
                        }
                    }
                    else
                    {
                        strData = Logger.StatusLog;
                    }
                    if (string.IsNullOrEmpty(strData)) strData = "(vazio)";
                    // Encoding.Default uses the system code page, not UTF-8 as the error replies
                    // do.
                    return new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(strData.ToCharArray()));
                }
                else if (content == "threads")
                {
                    ctx.ContentType = "text/plain";
                    ctx.StatusCode = HttpStatusCode.OK;
                    String strData = "Lista de Threads\n\n";
                    strData += SyncTask.GetSyncThreadsListString();
                    return new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(strData.ToCharArray()));
                }
                else if (content == "syncs")
                {
                    ctx.ContentType = "text/plain";
                    ctx.StatusCode = HttpStatusCode.OK;
                    String strData = "Lista de Syncs\n\n";
                    strData += Syncs.SyncsToString();
                    return new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(strData.ToCharArray()));
                }
                else if (content.StartsWith("image/"))
                {
                    // The expected form is image/<kind>/<id>.<ext>. For example,
                    // "image/log/15.jpg" serves the first file in IntegrationPath matching
                    // "15-*.jpg". Any other kind is parsed as a Fotos.FotoTipo, which keeps its
                    // default value when parsing fails.
                    string[] items = content.Split('/');
                    if (items.Length == 3)
                    {
                        string[] idFile = items[2].Split('.');
                        if (idFile.Length == 2)
                        {
                            string file = null;
                            if (items[1] == "log")
                            {
                                // linha de log... cada vez que pega um log espera 2 segundos para ter certeza que o arquivo foi gravado esteja gravado
                                if (Util.GetLong(idFile[0], 0) == Logs.lastLog)
                                    Thread.Sleep(2000);
                                string[] all = Directory.GetFiles(Config.IntegrationPath, idFile[0] + "-*.jpg");
                                if (all.Length >= 1)
                                {
                                    file = all[0];
                                }
                                else return null;
                            }
                            else
                            {
                                Fotos.FotoTipo fotoTipo;
                                Enum.TryParse(items[1], out fotoTipo);
                                file = Fotos.FileName(Util.GetLong(idFile[0], 0), fotoTipo);
                            }
                            if (File.Exists(file))
                            {
                                // Only "png" is sent as image/png; every other extension is sent
                                // as image/jpeg.
                                if (idFile[1] == "png")
                                {
                                    ctx.ContentType = "image/png";
                                }
                                else
                                {
                                    ctx.ContentType = "image/jpeg";
                                }
                                ctx.StatusCode = HttpStatusCode.OK;
                                return File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                            }
                        }
                    }
                    // A malformed image path or a missing file returns a null stream with no
                    // content type set.
                    return null;
                }
                else
                {
                    // Files not found under www are looked up through Config.GetFile, but only for
                    // paths with a known content type. Anything else ends in a 404 with "Not
                    // Found" as the body.
                    if (!string.IsNullOrEmpty(cType))
                    {
                        Stream stwww = Config.GetFile(content);
                        if (stwww != null)
                        {
                            ctx.ContentType = cType;
                            ctx.StatusCode = HttpStatusCode.OK;
                            return stwww;
                        }
                    }
                    Logger.AddLog("ERRO: " + content);
                    ctx.ContentType = "text/plain";
                    ctx.StatusCode = HttpStatusCode.NotFound;
                    ctx.StatusDescription = "Not Found: " + content;
                    return new MemoryStream(Encoding.UTF8.GetBytes("Not Found")) { Position = 0 };
                }
            }
            catch (Exception e)
            {
                // Any exception is logged as a warning and a null stream is returned.
                Logger.AddLog(e, EventLogEntryType.Warning, false);
                return null;
            }
        }

        private static bool IsInsideWww(string path)
        {
            try
            {
                // GetFullPath normalizes ".." segments on both sides. The trailing separator stops
                // a sibling folder such as "www2" from passing the prefix test, and the comparison
                // ignores case. Resolution errors count as outside.
                string wwwRoot = Path.GetFullPath(Software.ExePath + "www");
                string wwwRootWithSeparator = wwwRoot + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(wwwRootWithSeparator, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsLogRoute(string content)
        {
            // Matches "log" exactly or any text starting with "log-"; "logs" does not match.
            return content == "log" || content.StartsWith("log-", StringComparison.Ordinal);
        }

        private static bool IsDiagnosticRoute(string content)
        {
            return IsLogRoute(content) || content == "threads" || content == "syncs";
        }

        private static HttpStatusCode DiagnosticAccess()
        {
            try
            {
                // Any exception from the token check gives 401. Otherwise operator type 1 gets OK
                // and every other type gets 403.
                ServerJWT.Check(null, Permission.NotAvailable, 0);
                return ServerJWT.GetOperatorTypeId() == 1 ? HttpStatusCode.OK : HttpStatusCode.Forbidden;
            }
            catch (Exception)
            {
                return HttpStatusCode.Unauthorized;
            }
        }
    }
}
