/*
 * Plain field-only classes shaped for DGuard requests and responses: login details, server and
 * camera listings, recording exports and video timing values. The response wrappers each nest one
 * object or an array, and no class here carries behavior.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Web;

namespace BrileDex.iDSecure
{
    public class DGuardVideoParameters
    {
        public long idLog;
        public long timeBefore;
        public long timeAfter;
    }

    public class DGuardLoginInfo
    {
        public String host;
        public String port;
        public String user;
        public String password;
    }

    public class DGuardLayoutInfo
    {
        public String receiverCode;
        public String token;
    }

    public class userGuid
    {
        private String guid;
    }

    public class DGuardServerGuid
    {
        public string guid;
    }

    public class DGuardLogin {
        public String username;
        public String userToken;
        public String serverDate;
        public String serverTime;
    }

    public class DGuardLoginResponse
    {
        public DGuardLogin login;
    }

    public class DGuardServer
    {
        public String name;
        public String guid;
        public String parentGuid;
        public bool hasChildren;
        public bool active;
        public bool connected;
    }

    /// <summary>
    /// Holds the server list as an array, which stays null if nothing assigns it.
    /// </summary>
    public class DGuardGetServersResponse
    {
        public DGuardServer[] servers;
    }

    public class DGuardCamera
    {
        public int id;
        public String name;
    }

    public class DGuardGetCamerasResponse
    {
        public DGuardCamera[] cameras;
    }

    /// <summary>
    /// Pairs a camera's inherited id and name with a server guid in one object.
    /// </summary>
    public class DGuardServerAndCamera : DGuardCamera
    {
        public string serverGuid;
    }

    /// <summary>
    /// Every value, including port, cameraId and time, is kept as a string, so callers must convert
    /// it if a number is needed.
    /// </summary>
    public class DGuardRecordingRequest
    {
        public String host;
        public String port;
        public String serverGuid;
        public String cameraId;
        public String time;
    }

    public class DGuardRecordingResponse
    {
        public DGuardExport export;
    }

    public class DGuardExport
    {
        public String guid;
        public String status;
        public String progress;
    }
}
