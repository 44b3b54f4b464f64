/*
 * Holds the shared enumerations for tools and the database layer: log levels, configuration
 * parameter keys, license items, integration kinds, module codes, download and sync states, and
 * permission levels. It also declares the license and JWT-login WCF contracts. Enums without
 * explicit values number their members by position from 0. Enums with a starting value count up
 * from there, so member order decides the numbers. The module enums are spaced into separate
 * ranges so their codes never collide.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.Data.Odbc;
using System.ServiceModel;
using System.ServiceModel.Web;

using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Xml.Xsl;
using BrileDex.iDSecure;
using System.Management;
using System.Xml.Xsl;
using System.Xml.Serialization;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;

using BrileDex.iDAccess;
using BrileDex.iDSecure.db;

using BrileDex.Core.Printer.Card;
using System.Drawing.Printing;

using BrileDex.Core.Printer;

using System.IdentityModel.Claims;
using System.ServiceModel.Dispatcher;

using Newtonsoft.Json;

using System.IO.Compression;
using System.ServiceProcess;
using System.Runtime.CompilerServices;

#region Enums

namespace BrileDex.iDSecure.Tools
{
    /// <summary>
    /// Numbered 0 to 3 in declared order, so comparing the numbers ranks DEBUG lowest and ERROR
    /// highest.
    /// </summary>
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    /// <summary>
    /// No explicit values, so each member's number is its position: dbPath is 0, dbType 1, and so
    /// on to AccessEventsClientTimeout. Inserting a member anywhere but the end shifts every later
    /// number wherever the number rather than the name is kept.
    /// </summary>
    public enum Parameters
    {
        dbPath,
        dbType,
        dbMSSql2008,
        dbServer,
        dbSchema,
        dbUser,
        dbEncryptedPassword,
        dbParameters,
        dbPort,
        dbBackupPath,
        AccessIP,
        Port,
        SSL,
        TimeOut,
        FingerprintPort,
        FingerprintMinContrast,
        FingerprintCertPath,
        FingerprintCertPassword,
        ImagePath,
        ServerDelay,
        Threshold,
        AccessThreshold,
        IdentificationQuality,
        EnrollQuality,
        LoadLimitSize,
        UseREP,
        logFile,
        logDetail,
        logDetailAD,
        logCapture,
        logSDKfile,
        logSDKdebug,
        SyncTask,
        SyncForceInsert,
        DeviceExtract,
        UseExternalBioUsbSsl,
        UserLimits,
        ForceUser,
        ConfirmSpin,
        AutoChangeAccessIP,
        Contingency,
        LogRecovery,
        TakeBioImage,
        TwoWayAuthTimeout,
        LoadTemplates,
        SyncNumThreads,
        CatracaMaxTemplates,
        DeleteUnbindedFromDevice,
        AlarmOnAccessDenied,
        OnlineStatusThread,
        BaseHttpTimeout,
        ipCameraTimeout,
        customCertificatePath,
        customCertificatePassword,
        UserPhotoQualityLevel,
        SaveAllBioImages,
        DisableLegacyTls,
        SyncRemovedCardsToDevice,
        AccessEventsClientTimeout
    };
    
}

#endregion

namespace BrileDex.iDSecure.Tools
{
    [ServiceContract]
    public interface ILicenseServices
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "hasLicense", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        bool HasLicense();

        [OperationContract]
        [WebInvoke(UriTemplate = "signUp", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SignUp(SignUpUserData userData);

        /// <summary>
        /// Takes a structured LicenseData object and returns a DefaultResponse rather than a bare
        /// bool.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "validateAndSaveLicense", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        DefaultResponse Upload(LicenseData license);

        /// <summary>
        /// Unlike Upload, this takes the license as raw bytes in the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "validateAndSaveBioLicense", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        DefaultResponse UploadBiometric(byte[] license);

        [OperationContract]
        [WebInvoke(UriTemplate = "licensePricing", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        LicensePricing getPricing();

        [OperationContract]
        [WebInvoke(UriTemplate = "innovatricsLicense", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        BiometricLicense getBiometricLicense();
        

        [OperationContract]
        [WebInvoke(UriTemplate = "getscore", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        int getScore();

        /// <summary>
        /// A plain GET with no body starts this action, so anything able to issue a GET to
        /// restartService can call it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "restartService", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        void RestartService3();

        [OperationContract]
        [WebInvoke(UriTemplate = "getSerial", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string getSerial();
    }

    /// <summary>
    /// Implicit values: NUMBER_OF_USERS is 0 and NUMBER_OF_TERMINALS is 1.
    /// </summary>
    public enum LicenseItens
    {
        NUMBER_OF_USERS,
        NUMBER_OF_TERMINALS
    }

    /// <summary>
    /// Login uses an empty UriTemplate, so it answers a POST at the endpoint's base address.
    /// ValidateUser sits under /validateUser beneath that base.
    /// </summary>
    [ServiceContract]
    public interface IServerJWT
    {
        // json

        

        [OperationContract]
        [WebInvoke(UriTemplate = "", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        LoginResult Login(LoginRequest client);

        [OperationContract]
        [WebInvoke(UriTemplate = "/validateUser", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ValidateUserResult ValidateUser(ValidateUserRequest request);
    }


   
}

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Starts at 1, so the default value 0 has no name here.
    /// </summary>
    public enum IntegrationTypes
    {
        IPCamera = 1,
        Digifort = 2,
        Intelbras = 3,
        Hikvision = 4,
        Vivotek = 5,
        Axis = 6,
        DGuard = 7,
        Pelco = 8
    }
}

namespace BrileDex.iDSecure
{
    /// <summary>
    /// Only SHIFTS is fixed. The rest count up from it, giving TIMETABLES 201, ATTLOGS 202 and so
    /// on to LOGTYPES 212.
    /// </summary>
    public enum ModulesTime
    {
        SHIFTS = 200,
        TIMETABLES,
        ATTLOGS,
        PAYCODES,
        HOLIDAYS,
        EXCEPTIONS,
        USERSHIFTS,
        REPORTSTIME,
        RECORDS,
        EXCEPTIONS_TYPE,
        CALCULATE,
        AUTOEXPORT,
        LOGTYPES,
    }

    /// <summary>
    /// Implicit values from Unauthorized 0 to ServerError 5.
    /// </summary>
    public enum DGuardDonwloadStatus
    {
        Unauthorized,
        OK,
        Ongoing,
        Complete,
        NoRecording,
        ServerError
    }

    /// <summary>
    /// Implicit values: FullySynced 0, Running 1, Error 2, Importing 3.
    /// </summary>
    public enum DeviceSyncStatus
    {
        FullySynced,
        Running,
        Error,
        Importing
    }

    /// <summary>
    /// Each explicit value restarts the count. This gives VISITOR 100 to CONFIGFIELDS 102, GROUPS
    /// 105 and COMPANIES 106, AREAS 122 to ACCESSRULES 124, and TOOLS 140 up to FLOORPLANS 152.
    /// </summary>
    public enum ModulesAccess
    {
        VISITOR = 100,
        MONITOR,
        CONFIGFIELDS,
        GROUPS = 105,
        COMPANIES,
        AREAS = 122,
        SCHEDULS,
        ACCESSRULES,
        TOOLS = 140,
        INTEGRATION,
        GROUPSVISITORS,
        EMAILRULES,
        VEHICLES,
        CREDITTYPES,
        CREDITTYPEUSERS,
        VEHICLERULES,
        PARKINGS,
        PARKINGSPOTS,
        EXCEPTIONMODES,
        PRINTERS,
        FLOORPLANS
    }

    /// <summary>
    /// LICENSE is 90 and the members after it count on, so OPERATORS is 91 and RESTARTSERVICES 94.
    /// The whole set stays below ModulesAccess at 100 and ModulesTime at 200.
    /// </summary>
    public enum GlobalModules
    {
        USERS = 1,
        DEPARTMENTS = 2,
        DEVICES =3,
        REPORTS = 50,
        CHANGELOGS = 80,
        LICENSE = 90,
        OPERATORS,
        OPERATORTYPES,
        CONFIG,
        RESTARTSERVICES
    }

    /// <summary>
    /// Numbered 1 to 5, so the default value 0 has no name.
    /// </summary>
    public enum Permission
    {
        NotAvailable = 1,
        Query = 2,
        Edit = 3,
        Create = 4,
        Exclude = 5,
    }
}
