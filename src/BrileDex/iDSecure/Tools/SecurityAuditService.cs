/*
 * Records security-relevant events as SecurityAuditLog rows through DAL.Save, with one public
 * method per kind of event, and mirrors some of them to the text Logger. Each method takes the
 * client address from its argument or, when that is absent, from GetClientIP, and stamps the entry
 * in UTC. Each method catches every exception, so a failed audit write only produces a Logger line
 * and does not disturb the request being handled. GetClientIP reads the remote endpoint that WCF
 * attaches to the incoming message, so it yields a real address only inside a service operation.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Serviço para auditoria de segurança
    /// </summary>
    public static class SecurityAuditService
    {
        /// <summary>
        /// Registra tentativa de acesso ao endpoint vulnerável removido
        /// </summary>
        public static void LogUnlockGetDataAttempt(string clientIP = null, string userAgent = null)
        {
            try
            {
                // Obter informações da requisição atual se não fornecidas
                if (WebOperationContext.Current != null)
                {
                    var context = WebOperationContext.Current;
                    // A caller-supplied address or user agent always wins over the one read from
                    // the request.
                    clientIP = clientIP ?? GetClientIP(context);
                    userAgent = userAgent ?? context.IncomingRequest.Headers["User-Agent"];
                }

                var auditEntry = new SecurityAuditLog
                {
                    EventType = "SECURITY_VIOLATION",
                    EventSubType = "REMOVED_ENDPOINT_ACCESS",
                    Severity = "CRITICAL",
                    Message = "Tentativa de acesso ao endpoint vulnerável removido: /api/login/unlockGetData",
                    ClientIP = clientIP ?? "Unknown",
                    UserAgent = userAgent ?? "Unknown",
                    Timestamp = DateTime.UtcNow,
                    Details = "Este endpoint foi removido devido a vulnerabilidade crítica de bypass de autenticação. Qualquer tentativa de acesso pode indicar atividade maliciosa."
                };

                // Salvar no log de auditoria
                DAL.Save(auditEntry);

                // Log normal também
                Logger.AddLog($"SECURITY ALERT: Tentativa de acesso ao endpoint removido /unlockGetData de IP: {clientIP}");

                // Configurar response de "Not Found" para não revelar que o endpoint existia
                if (WebOperationContext.Current != null)
                {
                    // The status is changed after the audit row and log line are written, so the
                    // client receives 404 Not Found; outside a web context nothing is changed.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog($"Erro ao registrar tentativa de acesso a endpoint removido: {ex.Message}");
            }
        }

        /// <summary>
        /// Registra tentativa de usar algoritmo de bypass removido
        /// </summary>
        public static void LogDesbloqueioGerenciadorAttempt(string username, string clientIP = null)
        {
            try
            {
                clientIP = clientIP ?? GetClientIP();

                var auditEntry = new SecurityAuditLog
                {
                    EventType = "SECURITY_VIOLATION",
                    EventSubType = "BYPASS_ATTEMPT", 
                    Severity = "CRITICAL",
                    Message = "Tentativa de uso do algoritmo de bypass removido: DesbloqueioGerenciador",
                    Username = username,
                    ClientIP = clientIP ?? "Unknown",
                    Timestamp = DateTime.UtcNow,
                    Details = "Tentativa de usar o algoritmo DesbloqueioGerenciador que foi removido por ser uma vulnerabilidade crítica. Isso pode indicar tentativa de ataque."
                };

                // The row is saved before the log line, so if DAL.Save throws, the catch logs the
                // save error and the alert line is never written.
                DAL.Save(auditEntry);
                Logger.AddLog($"SECURITY ALERT: Tentativa de bypass de autenticação por usuário: {username} de IP: {clientIP}");
            }
            catch (Exception ex)
            {
                Logger.AddLog($"Erro ao registrar tentativa de bypass: {ex.Message}");
            }
        }

        /// <summary>
        /// Registra login bem-sucedido para auditoria
        /// </summary>
        public static void LogSuccessfulAuthentication(string username, int userType, string clientIP = null)
        {
            try
            {
                clientIP = clientIP ?? GetClientIP();

                // AUTHENTICATION rows, LOGIN_SUCCESS at INFO here and LOGIN_FAILURE at WARNING
                // below, keep routine logins apart from SECURITY_VIOLATION rows.
                var auditEntry = new SecurityAuditLog
                {
                    EventType = "AUTHENTICATION",
                    EventSubType = "LOGIN_SUCCESS",
                    Severity = "INFO", 
                    Message = "Login bem-sucedido",
                    Username = username,
                    ClientIP = clientIP ?? "Unknown",
                    Timestamp = DateTime.UtcNow,
                    Details = $"Usuário tipo {userType} fez login com sucesso"
                };

                // Every successful login is stored, whatever its user type.
                DAL.Save(auditEntry);
                
                // Log especial para usuários administrativos
                if (userType == 1)
                {
                    // Only userType 1 also gets a text log line; other types appear in the audit
                    // table alone.
                    Logger.AddLog($"ADMIN LOGIN: Usuário administrativo {username} logou de IP: {clientIP}");
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog($"Erro ao registrar login bem-sucedido: {ex.Message}");
            }
        }

        /// <summary>
        /// Registra tentativa de login falhada
        /// </summary>
        public static void LogFailedAuthentication(string username, string reason, string clientIP = null)
        {
            try
            {
                clientIP = clientIP ?? GetClientIP();

                var auditEntry = new SecurityAuditLog
                {
                    EventType = "AUTHENTICATION",
                    EventSubType = "LOGIN_FAILURE",
                    Severity = "WARNING",
                    Message = "Tentativa de login falhada", 
                    Username = username,
                    ClientIP = clientIP ?? "Unknown",
                    Timestamp = DateTime.UtcNow,
                    Details = $"Razão: {reason}"
                };

                // Failed logins go only to the audit table. The reason is stored verbatim inside
                // Details, so reason "senha" gives "Razão: senha".
                DAL.Save(auditEntry);
            }
            catch (Exception ex)
            {
                Logger.AddLog($"Erro ao registrar falha de login: {ex.Message}");
            }
        }

        /// <summary>
        /// Extrai o IP do cliente da requisição
        /// </summary>
        private static string GetClientIP(WebOperationContext context = null)
        {
            try
            {
                context = context ?? WebOperationContext.Current;

                // Usar o endereço remoto da conexão, informado pelo próprio WCF
                var operationContext = OperationContext.Current;
                // The null-conditional covers the case where no WCF operation is in progress:
                // OperationContext.Current is then null and the fallback is returned.
                if (operationContext?.IncomingMessageProperties != null)
                {
                    object property;
                    // RemoteEndpointMessageProperty, when present, holds the address of the
                    // connecting peer as seen by the transport.
                    if (operationContext.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out property))
                    {
                        var endpoint = property as RemoteEndpointMessageProperty;
                        if (endpoint != null && !string.IsNullOrEmpty(endpoint.Address))
                            return endpoint.Address;
                    }
                }

                return "127.0.0.1"; // Fallback
            }
            catch (Exception ex)
            {
                Logger.AddLog($"Erro ao obter IP do cliente: {ex.Message}");
                // "Unknown" is returned only when reading the message properties throws.
                return "Unknown";
            }
        }
    }
}
