/*
 * Serves helper web operations: downloading the CA certificate, reporting the hardware id and
 * version, and reading or swapping the certificate bound to the HTTPS port. The certificate
 * methods share state through Config.Values and the SSL binding on Config.Port.
 * UpdateCustomCertificate stores the custom path and password and then binds the located
 * certificate to the port. If that binding fails, it falls back to the default certificate located
 * by subject. RestoreDefaultCertificate clears the stored values and rebinds that same default.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure
{
    public class HelpServices : IHelpServices
    {
        /// <summary>
        /// Exports only the public part in DER form (X509ContentType.Cert) and sets the CA content
        /// type on the current web response; any failure, including a missing web context, is
        /// logged and null is returned.
        /// </summary>
        public Stream GetCertificationAuthority()
        {
            try
            {
                byte[] rawcert = Certificate.GetCAPublicCertificate().Export(X509ContentType.Cert);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/x-x509-ca-cert";
                MemoryStream ms = new MemoryStream(rawcert);
                ms.Position = 0;
                return ms;
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao obter certificado: " + e.Message);
                return null;
            }
        }

        public string GetHardwareId()
        {
            return Core.Innovatrics.cidIdentification.GetBiometricHardwareId();
        }

        public string GetVersion()
        {
            return Software.VersionSW;
        }

        public CustomCertificateInfo GetCustomCertificate()
        {
            // The result is discarded, so the call matters only for its side effects or exception;
            // here an exception is not caught and reaches the caller before any setting is read.
            ServerJWT.GetOperatorTypeId();

            return new CustomCertificateInfo
            {
                certificatePath = Config.Values[Parameters.customCertificatePath, ""],
                certificatePassword = Config.Values[Parameters.customCertificatePassword, ""]
            };
        }

        public StatusTest UpdateCustomCertificate(CustomCertificateInfo request)
        {
            try
            {
                ServerJWT.GetOperatorTypeId();
                // The port is read before the settings change so that the same port is unbound and
                // rebound below.
                int port_save = Config.Port;

                // A null request clears both settings, the same values RestoreDefaultCertificate
                // writes.
                Config.Values[Parameters.customCertificatePath] = request != null ? request.certificatePath : "";
                Config.Values[Parameters.customCertificatePassword] = request != null ? request.certificatePassword : "";

                var cert = Certificate.LocateConfigCert();
                if (cert == null)
                {
                    return new StatusTest() { success = false, error = Core.Resources.Localization.Translate("CertPfxNotFound") };
                }
                
                // The existing binding on the port is removed before the new thumbprint is added.
                UtilSSL.RemoveSSLCertFromPort(port_save);
                if (!UtilSSL.AddSSLCertToPort(port_save, cert.Thumbprint))
                {
                    // Binding the custom certificate failed, so the default certificate located by
                    // subject is rebound to keep the port serving HTTPS; failure is still returned
                    // because the custom certificate is not in use.
                    cert = Certificate.LocateCertBySN("CN=Control iD Industria e Comercio Ltda. (iDSecure)");
                    UtilSSL.RemoveSSLCertFromPort(port_save);
                    UtilSSL.AddSSLCertToPort(port_save, cert.Thumbprint);

                    return new StatusTest() { success = false, error = Core.Resources.Localization.Translate("CertSslPortError") };
                }

                return new StatusTest() { success = true };
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao subir certificado próprio: " + e.Message);
                // Any exception yields failure with an empty error text, and the details go only
                // to the log.
                return new StatusTest() { success = false, error = "" };
            }
        }

        public StatusTest RestoreDefaultCertificate()
        {
            try
            {
                ServerJWT.GetOperatorTypeId();
                Config.Values[Parameters.customCertificatePath] = "";
                Config.Values[Parameters.customCertificatePassword] = "";

                // This is the same default subject the fallback in UpdateCustomCertificate uses.
                var cert = Certificate.LocateCertBySN("CN=Control iD Industria e Comercio Ltda. (iDSecure)");
                int port = Config.Port;
                UtilSSL.RemoveSSLCertFromPort(port);
                UtilSSL.AddSSLCertToPort(port, cert.Thumbprint);

                return new StatusTest() { success = true };
            }
            catch (Exception e)
            {
                Logger.AddLog("Erro ao restaurar certificado padrão: " + e.Message);
                return new StatusTest() { success = false, error = "" };
            }
        }
    }
}
