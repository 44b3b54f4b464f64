/*
 * HTTP client for a video management server, offered both as static helpers and as service
 * methods. Each request URL is built from a host and an optional port. Each request carries a
 * bearer token cached per server and user, and on a 401 it logs in once more before failing.
 * Service methods go through Run, which checks the caller's permission and turns connection
 * failures into a 503. The current server, last error text, token cache and HttpClient are static,
 * so all instances and threads share them.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Web;
using System.Text;
using System.Threading.Tasks;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json;

namespace BrileDex.Core.db
{
    /// <summary>
    /// Integração com o VMS D-Guard (/api/dguardintegration): cliente da interface HTTP do servidor D-Guard
    /// (login, servidores, câmeras, foto, marcação e exportação de gravação) no host/porta da integração
    /// </summary>
    public class DGuard : UtilWebAPI, IDGuardServices
    {
        /// <summary>
        /// Last failure text, returned by GetErrorMessage. Any failing call overwrites it, Run
        /// clears it before each call, and all callers share it.
        /// </summary>
        static string errorMessage = "";
        /// <summary>
        /// Login info from the last successful Login. While it is null, Current and HasToken fall
        /// back to the first registered integration.
        /// </summary>
        static DGuardLoginInfo current;
        /// <summary>
        /// Tokens are keyed by base URL plus user name (see Key), so two users on one server keep
        /// separate tokens.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// One shared client, with a 30-second timeout, serves every request.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        #region Interface HTTP do D-Guard

        static string BaseUrl(DGuardLoginInfo info)
        {
            string host = info.host.Contains("://") ? info.host : "http://" + info.host;
            return host.TrimEnd('/') + (string.IsNullOrEmpty(info.port) ? "" : ":" + info.port);
        }

        static string Key(DGuardLoginInfo info) => BaseUrl(info) + "|" + info.user;

        static HttpResponseMessage Send(HttpMethod method, string url, object body, string token)
        {
            var req = new HttpRequestMessage(method, url);
            if (token != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("bearer", token);
            if (body != null)
                req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            // Sending blocks on the task, so a network failure or timeout surfaces wrapped in an
            // AggregateException, which Message and Run unwrap.
            return http.SendAsync(req).Result;
        }

        /// <summary>
        /// Token do usuário no servidor D-Guard (POST /api/login), guardado por servidor
        /// </summary>
        static string Token(DGuardLoginInfo info, bool renew = false)
        {
            // renew skips the cache. A refused login throws and leaves any stored token in place,
            // while a successful one replaces it.
            if (!renew && tokens.TryGetValue(Key(info), out string token))
                return token;
            var resp = Send(HttpMethod.Post, BaseUrl(info) + "/api/login", new { username = info.user, password = info.password }, null);
            string text = resp.Content.ReadAsStringAsync().Result;
            if (!resp.IsSuccessStatusCode)
                throw new DALException("D-Guard recusou o login (" + (int)resp.StatusCode + "): " + text);
            // The token is read from login.userToken in the response JSON.
            token = JsonConvert.DeserializeObject<DGuardLoginResponse>(text).login.userToken;
            tokens[Key(info)] = token;
            return token;
        }

        /// <summary>
        /// Chamada autenticada; com o token vencido (401) faz login de novo uma vez
        /// </summary>
        static HttpResponseMessage Call(DGuardLoginInfo info, HttpMethod method, string path, object body = null)
        {
            var resp = Send(method, BaseUrl(info) + path, body, Token(info));
            // There is only one retry: the token is renewed and the same request resent. A second
            // 401 falls through to the error below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                resp = Send(method, BaseUrl(info) + path, body, Token(info, true));
            // Any non-success status becomes a DALException carrying the path, the status code and
            // the response body.
            if (!resp.IsSuccessStatusCode)
                throw new DALException("D-Guard " + path + " (" + (int)resp.StatusCode + "): " + resp.Content.ReadAsStringAsync().Result);
            return resp;
        }

        static T Get<T>(DGuardLoginInfo info, string path) => JsonConvert.DeserializeObject<T>(Call(info, HttpMethod.Get, path).Content.ReadAsStringAsync().Result);

        /// <summary>
        /// The server id is URL-escaped and null becomes empty, so the path always keeps both
        /// segments.
        /// </summary>
        static string CameraPath(string server, int camera) => "/api/servers/" + Uri.EscapeDataString(server ?? "") + "/cameras/" + camera;

        static DGuardLoginInfo Info(string host, string port, string user, string password) => new DGuardLoginInfo { host = host, port = port, user = user, password = password };

        /// <summary>
        /// Servidor em uso: o do último login ou o da integração D-Guard cadastrada
        /// </summary>
        static DGuardLoginInfo Current()
        {
            // The server of the last successful Login wins over the first registered integration
            // of this type. A missing info or a blank host is rejected.
            var info = current ?? DefaultLogin();
            if (info == null || string.IsNullOrEmpty(info.host))
                throw new DALException("Nenhuma integração D-Guard cadastrada");
            return info;
        }

        static DGuardLoginInfo DefaultLogin()
        {
            // Reads at most one row, ordered by id.
            Integration dguard = DAL.List<Integration>("idType=" + (int)IntegrationTypes.DGuard, "id", 1).FirstOrDefault();
            return dguard == null ? null : Info(dguard.host, dguard.port, dguard.user, dguard.password);
        }

        #endregion

        /// <summary>Foto atual da câmera (GET .../cameras/{id}/image.jpg); null se o servidor não a der.</summary>
        public static Task<Bitmap> GetBitmap(string host, string port, string server, int camera, string user, string password)
        {
            try
            {
                // Credentials come from the arguments, not the stored integration. The work runs
                // synchronously, so the returned task is already complete. Any failure, including
                // bytes that are not an image, is logged and yields null.
                var data = Call(Info(host, port, user, password), HttpMethod.Get, CameraPath(server, camera) + "/image.jpg").Content.ReadAsByteArrayAsync().Result;
                return System.Threading.Tasks.Task.FromResult(new Bitmap(new MemoryStream(data)));
            }
            catch (Exception ex)
            {
                errorMessage = Message(ex);
                Logger.AddLog("D-Guard foto: " + errorMessage);
                return System.Threading.Tasks.Task.FromResult<Bitmap>(null);
            }
        }

        /// <summary>Marca o log de acesso na gravação da câmera (POST .../cameras/{id}/bookmarks) com o login da integração.</summary>
        public static bool SetBookmark(string host, string port, string server, int camera, Logs log)
        {
            try
            {
                // Credentials come from the integration whose host and port match. If none
                // matches, null credentials are passed on.
                Integration dguard = DAL.List<Integration>("idType=" + (int)IntegrationTypes.DGuard + " AND host=@value1 AND port=@value2", "id", 1, 0, host, port).FirstOrDefault();
                var info = Info(host, port, dguard?.user, dguard?.password);
                // The time is sent as yyyy-MM-ddTHH:mm:ss with no offset. The description carries
                // the log id, device name, event and user id.
                Call(info, HttpMethod.Post, CameraPath(server, camera) + "/bookmarks", new { time = log.time.ToString("yyyy-MM-ddTHH:mm:ss"), description = "iDSecure log " + log.id + ": " + log.deviceName + ", evento " + log.@event + ", usuário " + log.idUser });
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = Message(ex);
                Logger.AddLog("D-Guard marcação: " + errorMessage);
                return false;
            }
        }

        /// <summary>Nomes do servidor e da câmera no D-Guard; sem resposta, os ids recebidos.</summary>
        public string GetServerAndCameraName(string server, int camera)
        {
            try
            {
                var info = Current();
                // Two lookups: the server name by guid in the server list, then the camera name by
                // id in that server's camera list. Each missing name falls back to the id
                // received.
                var srv = Get<DGuardGetServersResponse>(info, "/api/servers").servers.FirstOrDefault(s => s.guid == server);
                var cam = Get<DGuardGetCamerasResponse>(info, "/api/servers/" + Uri.EscapeDataString(server ?? "") + "/cameras").cameras.FirstOrDefault(c => c.id == camera);
                return (srv?.name ?? server) + " / " + (cam?.name ?? camera.ToString());
            }
            catch (Exception ex)
            {
                errorMessage = Message(ex);
                // On failure the error text is stored, not logged, and the raw ids are returned.
                return server + " / " + camera;
            }
        }

        static string Message(Exception ex)
        {
            // Unwraps nested AggregateException layers from blocked tasks, so the stored message
            // is the underlying cause.
            while (ex is AggregateException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex.Message;
        }

        /// <summary>
        /// Confere o operador e executa a chamada ao D-Guard; servidor fora do ar responde 503 com a mensagem de erro
        /// </summary>
        T Run<T>(Func<T> call, T failed)
        {
            // Header validation runs outside the try, so anything it throws reaches the caller
            // directly instead of becoming the failed value.
            ValidateHeaders();
            try
            {
                // Requires query permission on integrations before the call runs. errorMessage is
                // cleared so that a success leaves it empty.
                ServerJWT.Check(nameof(Integration), Permission.Query);
                errorMessage = "";
                return call();
            }
            catch (Exception ex)
            {
                errorMessage = Message(ex);
                // Connection-level failures (a wrapped task failure or an HttpRequestException)
                // are logged and answered with 503. A DALException from a refused login or an
                // error status, and any other exception, go to ServerError instead.
                if (ex is AggregateException || ex is HttpRequestException)
                {
                    Logger.AddLog("D-Guard: " + errorMessage);
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.ServiceUnavailable;
                }
                else
                    ServerError(ex);
                return failed;
            }
        }

        public void GetVersion()
        {
            // Only checks that the server answers; the version object is discarded.
            Run(() => Get<Newtonsoft.Json.Linq.JObject>(Current(), "/api/version"), null);
        }

        public bool Login(DGuardLoginInfo userInfo)
        {
            return Run(() =>
            {
                // Forces a fresh token so that bad credentials fail now. current is switched only
                // after the login succeeds.
                Token(userInfo, true);
                current = userInfo;
                return true;
            }, false);
        }

        /// <summary>
        /// Dados de acesso da integração D-Guard cadastrada
        /// </summary>
        public DGuardLoginInfo GetDefaultLoginInfo()
        {
            // With no integration registered, an empty info object is returned rather than null.
            return Run(() => DefaultLogin() ?? new DGuardLoginInfo(), null);
        }

        public DGuardServer[] GetServers()
        {
            return Run(() => Get<DGuardGetServersResponse>(Current(), "/api/servers").servers, new DGuardServer[0]);
        }

        public DGuardServerAndCamera[] GetCameras(DGuardServerGuid server)
        {
            // Each camera is tagged with the requested server guid, so the caller can address it
            // later.
            return Run(() => Get<DGuardGetCamerasResponse>(Current(), "/api/servers/" + Uri.EscapeDataString(server.guid) + "/cameras").cameras
                .Select(c => new DGuardServerAndCamera { id = c.id, name = c.name, serverGuid = server.guid }).ToArray(), new DGuardServerAndCamera[0]);
        }

        public bool HasToken()
        {
            // Only reports whether a token is cached for the server in use. It does not ask the
            // server whether that token is still accepted.
            var info = current ?? DefaultLogin();
            return info != null && tokens.ContainsKey(Key(info));
        }

        /// <summary>
        /// Exporta a gravação da câmera D-Guard do equipamento do log, de timeBefore segundos antes a timeAfter depois,
        /// aguarda o D-Guard concluir, guarda o arquivo na pasta de integração e o devolve
        /// </summary>
        public Stream CreateExport(DGuardVideoParameters parameters)
        {
            return Run(() =>
            {
                // Steps: load the log, find an integration linked to its device, request an export
                // around the log time, poll until it finishes, save it to the integration folder,
                // then stream the saved file back. Example: timeBefore 10 and timeAfter 20 for a
                // log at 12:00:00 request 11:59:50 to 12:00:20.
                Logs log = DAL.Load<Logs>(parameters.idLog) ?? throw new DALException("Log não encontrado: " + parameters.idLog);
                // The first integration of this type linked through IntegrationDevices to the
                // log's device supplies the host, credentials, server and camera.
                Integration dguard = DAL.List<Integration>("idType=" + (int)IntegrationTypes.DGuard + " AND id IN (SELECT idIntegration FROM IntegrationDevices WHERE idDevice=" + log.idDevice + ")", "id", 1).FirstOrDefault()
                    ?? throw new DALException("Nenhuma câmera D-Guard ligada ao equipamento do log");
                var info = Info(dguard.host, dguard.port, dguard.user, dguard.password);
                string path = CameraPath(dguard.server, dguard.camera) + "/recordings/export";
                var export = JsonConvert.DeserializeObject<DGuardRecordingResponse>(Call(info, HttpMethod.Post, path, new
                {
                    start = log.time.AddSeconds(-parameters.timeBefore).ToString("yyyy-MM-ddTHH:mm:ss"),
                    end = log.time.AddSeconds(parameters.timeAfter).ToString("yyyy-MM-ddTHH:mm:ss")
                }).Content.ReadAsStringAsync().Result).export;
                // Polls up to 120 times, 500 ms apart, about one minute. An error status throws.
                // If the limit passes without finished, the download below is still attempted.
                for (int i = 0; i < 120 && export.status != "finished"; i++)
                {
                    if (export.status == "error")
                        throw new DALException("D-Guard não exportou a gravação");
                    System.Threading.Thread.Sleep(500);
                    export = Get<DGuardRecordingResponse>(info, "/api/exports/" + export.guid).export;
                }
                // The name comes from GetFileName, so exporting the same log again overwrites the
                // earlier file.
                string name = GetFileName(parameters.idLog);
                string file = Path.Combine(Config.IntegrationPath, name);
                using (var video = Call(info, HttpMethod.Get, "/api/exports/" + export.guid + "/file").Content.ReadAsStreamAsync().Result)
                using (var fs = File.Create(file))
                    video.CopyTo(fs);
                // The headers are set on the current web response so the client saves the video as
                // an attachment. The returned file stream is left open for the host to send and
                // close.
                WebOperationContext.Current.OutgoingResponse.ContentType = "video/mp4";
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Content-Disposition", "attachment; filename=" + name);
                return (Stream)File.OpenRead(file);
            }, null);
        }

        /// <summary>
        /// Nome do arquivo do vídeo exportado para o log
        /// </summary>
        public String GetFileName(long logId)
        {
            return logId + "-dguard.mp4";
        }

        public String GetErrorMessage()
        {
            return errorMessage;
        }
    }
}
