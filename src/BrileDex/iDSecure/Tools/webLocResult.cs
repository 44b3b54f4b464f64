/*
 * Data contracts for the login and user-validation calls. The request bodies carry the username,
 * plus the password for login, and the two result types extend StatusResult with a token and
 * unlock flag, or with the user's existence, type and name.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using System.Runtime.Serialization;

namespace BrileDex.iDSecure.Tools
{
    [DataContractAttribute]
    public class LoginRequest
    {
        [DataMemberAttribute] public string username;
        [DataMemberAttribute] public string password;
    }

    [DataContractAttribute]
    public class LoginResult : StatusResult
    {
        [DataMemberAttribute] public string accessToken;
        [DataMemberAttribute] public bool unlock;
    }

    [DataContractAttribute]
    public class ValidateUserRequest
    {
        [DataMemberAttribute] public string username;
    }

    [DataContractAttribute]
    public class ValidateUserResult : StatusResult
    {
        [DataMemberAttribute] public bool userExists;
        [DataMemberAttribute] public int userType;
        [DataMemberAttribute] public string userName;
    }
}
