// Stand-in for the D-Guard VMS client: no D-Guard server is reachable, so it never logs in and has no picture, bookmark or names to give.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Web;
using System.Threading.Tasks;
using BrileDex.iDSecure;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.Core.db
{
    /// <summary>
    /// Integração com o VMS D-Guard (/api/dguardintegration). Nenhum servidor D-Guard é acessível:
    /// o login não acontece e não há token, servidores, câmeras, gravações, fotos nem marcações
    /// </summary>
    public class DGuard : UtilWebAPI, IDGuardServices
    {
        static string errorMessage = "";

        /// <summary>The server does not answer: no snapshot.</summary>
        public static Task<Bitmap> GetBitmap(string host, string port, string server, int camera, string user, string password)
        {
            return System.Threading.Tasks.Task.FromResult<Bitmap>(null);
        }

        /// <summary>Marks an access log in the VMS recording; not logged in: nothing marked.</summary>
        public static bool SetBookmark(string host, string port, string server, int camera, Logs log)
        {
            return false;
        }

        /// <summary>Without a D-Guard login the names cannot be looked up: answers with the ids it was given.</summary>
        public string GetServerAndCameraName(string server, int camera)
        {
            return server + " / " + camera;
        }

        /// <summary>
        /// Confere o operador, registra e responde que o servidor D-Guard não foi alcançado (503)
        /// </summary>
        void Unreachable(string host = null, string port = null)
        {
            ValidateHeaders();
            try
            {
                ServerJWT.Check(nameof(Integration), Permission.Query);
                errorMessage = "Servidor D-Guard inacessível" + (string.IsNullOrEmpty(host) ? "" : ": " + host + ":" + port);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.ServiceUnavailable;
            }
            catch (Exception ex)
            {
                ServerError(ex);
            }
        }

        public void GetVersion()
        {
            Unreachable();
        }

        public Task<bool> Login(DGuardLoginInfo userInfo)
        {
            Unreachable(userInfo?.host, userInfo?.port);
            return System.Threading.Tasks.Task.FromResult(false);
        }

        /// <summary>
        /// Dados de acesso da integração D-Guard cadastrada
        /// </summary>
        public DGuardLoginInfo GetDefaultLoginInfo()
        {
            ValidateHeaders();
            try
            {
                ServerJWT.Check(nameof(Integration), Permission.Query);
                Integration dguard = DAL.List<Integration>("idType=" + (int)IntegrationTypes.DGuard, "id", 1).FirstOrDefault();
                if (dguard == null)
                    return new DGuardLoginInfo();
                return new DGuardLoginInfo { host = dguard.host, port = dguard.port, user = dguard.user, password = dguard.password };
            }
            catch (Exception ex)
            {
                ServerError(ex);
                return null;
            }
        }

        public Task<DGuardServer[]> GetServers()
        {
            Unreachable();
            return System.Threading.Tasks.Task.FromResult(new DGuardServer[0]);
        }

        public Task<DGuardServerAndCamera[]> GetCameras(DGuardServerGuid server)
        {
            Unreachable();
            return System.Threading.Tasks.Task.FromResult(new DGuardServerAndCamera[0]);
        }

        public bool HasToken()
        {
            return false;
        }

        public Task<Stream> CreateExport(DGuardVideoParameters parameters)
        {
            Unreachable();
            return System.Threading.Tasks.Task.FromResult<Stream>(null);
        }

        /// <summary>
        /// Nome do arquivo do vídeo exportado para o log: sem exportação, vazio
        /// </summary>
        public String GetFileName(long logId)
        {
            return "";
        }

        public String GetErrorMessage()
        {
            return errorMessage;
        }
    }
}
