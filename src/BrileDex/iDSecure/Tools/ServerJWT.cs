/*
 * Issues and checks the HMAC-signed JSON Web Tokens that authenticate web API calls. Login
 * verifies the license and the operator's password, records failed attempts, and returns a token
 * holding the operator's id, name and type for 24 hours. Check, GetOperator and GetOperatorTypeId
 * each read the Bearer token from the current request's Authorization header and validate it
 * against the same SymmetricKey, returning one claim value or throwing. ValidateUser only reports
 * whether a login name exists. The key is made lazily in memory, so tokens are signed and checked
 * with whatever key this process generated.
 */
using BrileDex.Core.Resources;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.Tools
{
    public class ServerJWT : UtilWebAPI, IServerJWT
    {
        static readonly int _SymmetricKeySize = 64;
        static byte[] _SymmetricKey = new byte[_SymmetricKeySize];
        static bool _SymmetricKeyInitialized = false;

        /// <summary>
        /// Fills the key from a cryptographic random generator on first read, under a
        /// double-checked lock on the key array. It is not read from storage here, and the array
        /// instance itself is returned, so all callers share it.
        /// </summary>
        public static byte[] SymmetricKey
        {
            get
            {
                if (!_SymmetricKeyInitialized)
                {
                    lock (_SymmetricKey)
                    {
                        if (!_SymmetricKeyInitialized)
                        {
                            _SymmetricKeyInitialized = true;

                            RandomNumberGenerator
                                .Create()
                                .GetBytes(_SymmetricKey);
                        }
                    }
                }
                return _SymmetricKey;
            }
        }


        public static string Serial { get; set; }

        /// <summary>
        /// Failures with a known reason are thrown as DALException and become a 400 reply carrying
        /// the translated message; any other exception goes to ServerError and the method returns
        /// null.
        /// </summary>
        public LoginResult Login(LoginRequest client)
        {
            try
            {
                if (!License.ValidateCurrentLicense()) throw new DALException(Localization.Translate("InvalidLicense"));
                Operators oper = DAL.LoadBy<Operators>("user", client.username);

                // Unknown login names and wrong passwords are both written to LoginAttemptLogs
                // with their reason before the 400 reply.
                if (oper == null)
                {
                    DAL.Save(new LoginAttemptLogs() { username = client.username, attemptDate = DateTime.Now, reason = Localization.Translate("UserNotFound") });
                    throw new DALException(Localization.Translate("UserNotFound"));
                }
                if (!oper.IsValidPassword(client.password))
                {
                    // An operator with no stored hash, tagged Administrador or of type 1, who
                    // enters the default password has it stored as newPassword and type set to 1,
                    // and login then continues to issue a token.
                    if (string.IsNullOrEmpty(oper.hash) && (oper.TAG == "Administrador" || oper.idType == 1) && client.password == "admin")
                    {
                        oper.newPassword = "admin";
                        oper.idType = 1;
                        DAL.Save(oper);
                    }
                    else
                    {
                        DAL.Save(new LoginAttemptLogs() { username = client.username, attemptDate = DateTime.Now, reason = Localization.Translate("InvalidPassword") });
                        throw new DALException(Localization.Translate("InvalidPassword"));
                    }
                }
                // The token is valid from now for 24 hours in UTC and signed with HMAC-SHA256
                // using the process key; the three cid claims are what the checks below read back.
                var now = DateTime.UtcNow;
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    Issuer = "Gerenciador iDAccess",
                    NotBefore = now,
                    Expires = now.AddHours(24),
                    SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(SymmetricKey),
                    SecurityAlgorithms.HmacSha256Signature,
                    SecurityAlgorithms.Sha256Digest)
                };
                tokenDescriptor.Subject = new ClaimsIdentity(new[]{
                    new Claim("cidUserType", oper.idType.ToString()),
                    new Claim("cidUserName", oper.name),
                    new Claim("cidUserId", oper.id.ToString())
                });
                JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
                var token = tokenHandler.CreateToken(tokenDescriptor) as JwtSecurityToken;

                string jwsToken = tokenHandler.WriteToken(token);
                return new LoginResult() { accessToken = jwsToken };

            }
            catch (DALException e)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                return new LoginResult { Codigo = 400, Status = e.Message, Stack = string.Empty };
            }
            catch (Exception e)
            {
                ServerError(e);
                return null;
            }
        }

        /// <summary>
        /// Returns the caller's operator id from a valid token. When cName is given,
        /// OperatorTypes.HasAutorization is consulted with the operator type and permission, except
        /// when an Operators request targets the caller's own id. Every failure sets 401 and
        /// throws: a missing or non-Bearer header, an expired token with a translated message, and
        /// any other error, including one from HasAutorization or a missing claim, wrapped as
        /// "Error: " plus its type name.
        /// </summary>
        public static long Check(string cName = null, Permission permission = Permission.NotAvailable, long idParameter = 0)
        {
            var AccessToken = WebOperationContext.Current.IncomingRequest.Headers["Authorization"];
            if (AccessToken != null && AccessToken.StartsWith("Bearer "))
            {
                try
                {
                    // Drops the seven characters of "Bearer ".
                    AccessToken = AccessToken.Substring(7);
                    // Issuer, audience and actor are not checked, so the signature against
                    // SymmetricKey and the handler's default lifetime check decide validity.
                    var validationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateActor = false,
                        IssuerSigningKey = new SymmetricSecurityKey(SymmetricKey)
                    };
                    SecurityToken validatedToken;
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var claimsP = tokenHandler.ValidateToken(AccessToken, validationParameters, out validatedToken);

                    var idOperator = Util.GetLong(claimsP.FindFirst("cidUserId").Value);
                    var idOperatorType = Util.GetInt(claimsP.FindFirst("cidUserType").Value);

                    // Example: a token with cidUserId 7 calling with cName Operators and
                    // idParameter 7 returns 7 with no permission check; idParameter 0 never takes
                    // this path.
                    if (cName == "Operators" && idOperator == idParameter && idParameter != 0)
                    {
                        return idOperator;
                    }

                    if (cName != null)
                    {
                        OperatorTypes.HasAutorization(cName, idOperatorType, permission);
                    }
                    return idOperator;

                }
                catch (SecurityTokenExpiredException e)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    throw new Exception(Localization.Translate("DoLoginExpirTok"), e);
                }
                catch (Exception e)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    throw new Exception("Error: " + e.GetType().Name, e);
                }
            }
            else
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                throw new Exception("Authorization Bearer not found");
            }

        }
        /// <summary>
        /// Validates the token the same way as Check and returns the name claim, but leaves the
        /// response status unchanged when it throws.
        /// </summary>
        public static string GetOperator()
        {
            var AccessToken = WebOperationContext.Current.IncomingRequest.Headers["Authorization"];
            if (AccessToken != null && AccessToken.StartsWith("Bearer "))
            {
                try
                {
                    AccessToken = AccessToken.Substring(7);
                    var validationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateActor = false,
                        IssuerSigningKey = new SymmetricSecurityKey(SymmetricKey)
                    };
                    SecurityToken validatedToken;
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var claimsP = tokenHandler.ValidateToken(AccessToken, validationParameters, out validatedToken);

                    return Util.GetString(claimsP.FindFirst("cidUserName").Value);
                }
                catch (SecurityTokenExpiredException e)
                {
                    throw new Exception(Localization.Translate("DoLoginExpirTok"), e);
                }
                catch (Exception e)
                {
                    throw new Exception("Error: " + e.GetType().Name, e);
                }
            }
            else
            {
                throw new Exception("Authorization Bearer not found");
            }
        }
        /// <summary>
        /// Validates the token the same way and returns the type claim as an int, logging each
        /// failure reason before throwing, without setting a status code.
        /// </summary>
        public static int GetOperatorTypeId()
        {
            var AccessToken = WebOperationContext.Current.IncomingRequest.Headers["Authorization"];
            if (AccessToken != null && AccessToken.StartsWith("Bearer "))
            {
                try
                {
                    AccessToken = AccessToken.Substring(7);
                    var validationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateActor = false,
                        IssuerSigningKey = new SymmetricSecurityKey(SymmetricKey)
                    };
                    SecurityToken validatedToken;
                    var tokenHandler = new JwtSecurityTokenHandler();
                    var claimsP = tokenHandler.ValidateToken(AccessToken, validationParameters, out validatedToken);

                    return Util.GetInt(claimsP.FindFirst("cidUserType").Value);
                }
                catch (SecurityTokenExpiredException e)
                {
                    Logger.AddLog("Token expired!");
                    throw new Exception(Localization.Translate("DoLoginExpirTok"), e);
                }
                catch (Exception e)
                {
                    Logger.AddLog("Signature verification failed! - " + e.GetType().Name);
                    throw new Exception("Error: " + e.GetType().Name, e);
                }
            }
            else
            {
                Logger.AddLog("No token!");
                throw new Exception("Authorization Bearer not found");
            }
        }

        /// <summary>
        /// Reports whether a login name exists without checking a password. It returns 400 for a
        /// blank name, 404 when not found, 200 with the type and display name (the login when the
        /// name is null), and 500 after ServerError on any exception.
        /// </summary>
        public ValidateUserResult ValidateUser(ValidateUserRequest request)
        {
            try
            {
                // Validar entrada
                if (string.IsNullOrWhiteSpace(request.username))
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                    return new ValidateUserResult { Codigo = 400, Status = "Nome de usuário é obrigatório", userExists = false };
                }

                // Buscar usuário no banco
                Operators oper = DAL.LoadBy<Operators>(
                    "user",
                    request.username
                );

                // Se não encontrar, retornar 404
                if (oper == null)
                {
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                    return new ValidateUserResult
                    {
                        Codigo = 404,
                        Status = "Usuário não encontrado",
                        userExists = false
                    };
                }

                // Usuário encontrado - retornar 200 com dados
                return new ValidateUserResult
                {
                    Codigo = 200,
                    Status = "Usuário encontrado",
                    userExists = true,
                    userType = oper.idType,
                    userName = oper.name ?? oper.user
                };
            }
            catch (Exception e)
            {
                ServerError(e);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                return new ValidateUserResult
                {
                    Codigo = 500,
                    Status = "Erro interno do servidor",
                    Stack = string.Empty,
                    userExists = false
                };
            }
        }

    }
}
