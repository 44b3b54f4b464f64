/*
 * Defines a start-mode enum and the WCF REST contract that HTTP clients call for notifications,
 * device control, enrollment, template and card merging, imports and exports, configuration fields
 * and bulk operations. Each operation pairs an HTTP verb and a URI template with a method. Path
 * variables always arrive as strings and must be parsed by the implementing class, while query
 * variables are converted to the parameter's type. A single parameter missing from the template is
 * deserialized from the JSON request body. Results are written as JSON, except for void operations
 * and the one that returns a raw stream.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Access;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using Newtonsoft.Json.Linq;
using NPOI.SS.UserModel;

namespace BrileDex.iDSecure {
    /// <summary>
    /// Members take the implicit values 0, 1 and 2 in declaration order, so inserting or reordering
    /// members changes their numeric values.
    /// </summary>
    public enum StartModes {
        Normal,
        Windows,
        Service
    }

    /// <summary>
    /// Operações usados na utilização convencional do iDSecure
    /// </summary>
    [ServiceContract()]
    public interface IUtilServices {
        /// <summary>
        /// This takes no parameters, and the returned array is serialized as a JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "notify", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        NotifyItem[] GetNotifyItem();

        [OperationContract]
        [WebInvoke(UriTemplate = "configUI", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        ConfigUI ConfigMode();

        [OperationContract]
        [WebInvoke(UriTemplate = "listModules", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        ListResult<Modules> ListModules();

        /// <summary>
        /// Both segments bind by name as strings, so havePermission/users/edit gives module "users"
        /// and permission "edit". The result is a bare JSON true or false.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "havePermission/{module}/{permission}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        bool HavePermission(String module,String permission);

        /// <summary>
        /// Although this is a GET, the void return means the response carries no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "notifyremove/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        void RemoveNotifyItem(string id);

        /// <summary>
        /// dev is not in the template, so the entire JSON body is deserialized into a db.Devices
        /// object. This is a different type from the Access.Devices used by the floor and
        /// child-device operations below.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "connect", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest TestConnect(db.Devices dev);

        /// <summary>
        /// WCF only allows string path variables, which is why the device id comes in as text and
        /// must be converted by the implementation.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "status/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest Status(string id);

        [OperationContract]
        [WebInvoke(UriTemplate = "dashboardinfo", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        DashboardInfo Dashboard();

        /// <summary>
        /// No response format is given, which is harmless here because the void result produces an
        /// empty response body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "SyncUser/{id}", Method = "GET")]
        void SyncUser(string id);

        [OperationContract]
        [WebInvoke(UriTemplate = "SyncAll", Method = "GET")]
        void SyncAll();

        /// <summary>
        /// This takes no parameters and returns nothing, so a caller only learns whether the HTTP
        /// request itself succeeded.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "ReceiveLogsFromAllDevices", Method = "GET")]
        void ReceiveLogsFromAllDevices();

        [OperationContract]
        [WebInvoke(UriTemplate = "dashboardgraph", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        GraphData[] DashboardGraph();

        [OperationContract()]
        [WebInvoke(UriTemplate = "importUsers/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        void ImportUsers(String id);

        /// <summary>
        /// type is the only input, taken as a string from the final path segment.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "eventstatus/{type}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest ThreadStatus(string type);

        [OperationContract]
        [WebInvoke(UriTemplate = "updateFirmware/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest UpdateFirmware(string id);

        /// <summary>
        /// SERIAL and VERSION are query-string variables bound by name, so
        /// updateFW?SERIAL=A1&amp;VERSION=2 gives SERIAL "A1" and VERSION "2". The parameter order
        /// in the URL does not matter.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "updateFW?SERIAL={SERIAL}&VERSION={VERSION}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        iDAccess.FirmwareUpdate UpdateFW(string SERIAL, string VERSION);

        [OperationContract]
        [WebInvoke(UriTemplate = "remoteEnroll/{id}/{type}/{message}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest RemoteEnroll(string id, string type, string message);

        [OperationContract]
        [WebInvoke(UriTemplate = "cancelRemoteEnrollSync/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest CancelRemoteEnrollSync(string id);

        /// <summary>
        /// The two trailing variables have defaults, so a request that ends after {message} binds
        /// userId to "0" and auto to "1". They are still strings, so the implementation has to
        /// parse them.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "remoteEnrollSync/{id}/{type}/{message}/{userId=0}/{auto=1}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest RemoteEnrollSync(string id, string type, string message, string userId, string auto);

        [OperationContract]
        [WebInvoke(UriTemplate = "remoteDevices/{type}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest RemoteDevices(string type);

        [OperationContract]
        [WebInvoke(UriTemplate = "restart/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest Restart(string id);


        [OperationContract]
        [WebInvoke(UriTemplate = "clearAdmin/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest ClearAdmin(string id);

        /// <summary>
        /// Every parameter comes from the path, so even though this is a POST, no request body is
        /// bound to any argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "clearDevice/{id}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest ClearDevice(string id);

        /// <summary>
        /// Both the device id and the language are path segments, so the language value must be
        /// URL-encoded if it holds reserved characters.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "changeDeviceLanguage/{id}/{language}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest ChangeDeviceLanguage(string id, string language);

        [OperationContract]
        [WebInvoke(UriTemplate = "removeFromDevice/{id}/{user_id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest RemoveFromDevice(string id, string user_id);

        /// <summary>
        /// All four segments are required, and a URL with fewer segments does not match this
        /// template. The ids and the parameter arrive as strings for the implementation to convert.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "action/{id}/{command}/{parameter}/{idLog}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest Action(string id, string command, string parameter, string idLog);

        /// <summary>
        /// message is unescaped from a single path segment, so callers must percent-encode spaces
        /// and slashes. An unencoded slash would add a segment and break the match.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "sendmessage/{idDeviceStr}/{idLogStr}/{message}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest SendMessage(string idDeviceStr, string idLogStr, string message);

        /// <summary>
        /// id comes from the path and datetime from the JSON body, which is deserialized as a
        /// SetTimeRequest.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "dateTime/{id}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusTest SetDateTime(string id, SetTimeRequest datetime);

        /// <summary>
        /// The DigitalImage is the whole JSON body. The merge operation below takes the same input
        /// type but returns a MergeResponse instead.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "extract", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        TemplateResponse ExtractTemplate(DigitalImage digital);

        [OperationContract]
        [WebInvoke(UriTemplate = "merge", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        MergeResponse MergeTemplate(DigitalImage digital);

        /// <summary>
        /// The card and face operations each read a single object from the body and return their
        /// own result type.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "card", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        CardResult MergeCard(CardData card);

        [OperationContract]
        [WebInvoke(UriTemplate = "face", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        FaceResult MergeFace(FaceData face);
        
        /// <summary>
        /// The long result is written as a bare JSON number, not wrapped in an object.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "testphoto", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long TestPhoto(FaceData face);
        
        /// <summary>
        /// The card number is carried in the path, not the body, so it arrives as a string even
        /// though the verb is POST.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "registercard/{cardNumberStr}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        CardResult RegisterCard(string cardNumberStr);
        
        [OperationContract]
        [WebInvoke(UriTemplate = "allAreaDevices", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
       ListResult<DeviceInfo> AllAreaDevices();
        
        /// <summary>
        /// The user import and the visitor import both deserialize the same CSV type from the body
        /// and return the same response type.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "importUser", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ImportUsersResponse SaveImportedUsers(CSV data);

        [OperationContract]
        [WebInvoke(UriTemplate = "importVisitor", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ImportUsersResponse SaveImportedVisitors(CSV data);

        /// <summary>
        /// The device id comes from the path, and the CSV payload is the JSON body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "importLogsFromIdFlexFile/{idDeviceStr}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ImportLogsResponse ImportLogsFromIdFlexFile(string idDeviceStr, CSV data);
        
        [OperationContract]
        [WebInvoke(UriTemplate = "importUsersFromIdFlexFile", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ImportUsersResponse ImportUsersFromIdFlexFile(CSV data);
        
        /// <summary>
        /// The returned string is serialized as a JSON string literal, quoted and escaped, so
        /// clients must decode it before using it as file text.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "exportUsersToIdFlexFile/{idDeviceStr}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string ExportUsersToIdFlexFile(string idDeviceStr);
        
        [OperationContract]
        [WebInvoke(UriTemplate = "canAddUsr", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        DefaultResponse CanAddUsr();

        [OperationContract]
        [WebInvoke(UriTemplate = "loadImageDefault/{objName}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        String[] LoadImageDefault(String objName);

        /// <summary>
        /// Like the other string results, the example content is returned as a JSON string literal.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "loadExampleCSV", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        String LoadExampleCSV();
        
        [OperationContract]
        [WebInvoke(UriTemplate = "loadVisitorExampleCSV", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        String LoadVisitorExampleCSV();

        [OperationContract]
        [WebInvoke(UriTemplate = "loadResults", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string LoadResults();

        /// <summary>
        /// The id arrays are returned as JSON arrays of numbers, and type is the only input.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getAllIds/{type}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        long[] getAllIds(string type);

        [OperationContract]
        [WebInvoke(UriTemplate = "getAllUndeletedIds/{type}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        long[] getAllUndeletedIds(string type);

        /// <summary>
        /// type is taken from the path and the ids from the body as a plain array, for example [4,
        /// 9].
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "multipleDelete/{type}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult MultipleDelete(string type,long[] ids);

        [OperationContract]
        [WebInvoke(UriTemplate = "multipleRemoveAccessVisitor", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult MultipleRemoveAccessVisitors(MultipleRemoveAccess multipleRemoveAccess);

        /// <summary>
        /// id is not in the template, so the request body must be a bare JSON number such as 42.
        /// The bool result is a bare true or false.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "isIdFree/{type}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool isIdFree(string type, long id);

        [OperationContract]
        [WebInvoke(UriTemplate = "getScreenAutorization/{id}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string[] getScreenAutorization(string id);

        /// <summary>
        /// The CreditChange object is read from the body, and the string result is returned
        /// JSON-quoted.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "ChangeCredit", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        string ChangeCredit(CreditChange value);
        
        /// <summary>
        /// tablename arrives as a path string, and the count is returned as a JSON string, not a
        /// number.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "count/{tablename}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        string CountTablesRegisters(string tablename);

        /// <summary>
        /// No request format is declared here, unlike the neighbouring POSTs. The id array is still
        /// the only unbound parameter, so it is read from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "resend/emails", Method = "POST", ResponseFormat = WebMessageFormat.Json)]
        StatusResult ResendEmails(long[] emailAccessIds);

        [OperationContract]
        [WebInvoke(UriTemplate = "canchangedevicemode/{idDevice}", Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        StatusTest CanChangeDeviceMode(string idDevice);
        
        /// <summary>
        /// The single-object save operations and their array counterparts differ only in whether
        /// the body is one JSON object or a JSON array of them.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "saveconfigfield", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SaveConfigField(ConfigFields value);

        [OperationContract]
        [WebInvoke(UriTemplate = "savecustomfields", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SaveCustomFields(ConfigFieldsValues[] values);

        [OperationContract]
        [WebInvoke(UriTemplate = "saveADField", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SaveADField(ADFields value);
        
        [OperationContract]
        [WebInvoke(UriTemplate = "saveADFields", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool SaveADFields(ADFields[] values);

        /// <summary>
        /// As with isIdFree, the id is the whole body as a bare JSON number.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "promoteVisitor", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult PromoteVisitor(long id);


        /// <summary>
        /// The declared request format has no effect on this GET because the request carries no
        /// body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "customfield", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        CustomFields[] Customfield();


        [OperationContract]
        [WebInvoke(UriTemplate = "isBioUSBConfigured", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool IsBioUSBConfigured();

        /// <summary>
        /// Although this is a POST, all three inputs come from the path as strings, and the result
        /// is a bare JSON integer.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "isEscort/{type}/{idAccessRule}/{idGroup}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        int IsEscort(String type, String idAccessRule, string idGroup);


        /// <summary>
        /// This takes no input, and the returned array is serialized as a JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "DevicesSyncStatus", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SyncDevice[] DevicesSyncStatus();

        /// <summary>
        /// This operation and the two that follow take no parameters and return nothing, so their
        /// HTTP responses have empty bodies.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "EmergencyMode", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void EmergencyMode();

        [OperationContract]
        [WebInvoke(UriTemplate = "LockDownMode", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void LockDownMode();

        [OperationContract]
        [WebInvoke(UriTemplate = "NormalMode", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        void NormalMode();

        /// <summary>
        /// The List result is serialized as a JSON array, just like a plain array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "listCustomFields/{userType}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<ConfigFields> ListCustomFields(String userType);

        [OperationContract]
        [WebInvoke(UriTemplate = "getReadersFloorplan", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ReaderFloorplan[] GetReadersFloorplan();

        [OperationContract]
        [WebInvoke(UriTemplate = "getRestrictGroups", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        GroupsRestriction[] GetRestrictGroups();
        
        [OperationContract]
        [WebInvoke(UriTemplate = "listADFields", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<ADFields> ListADFields();

        [OperationContract]
        [WebInvoke(UriTemplate = "listValidADFieldMappingColumns", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<string> ListValidADFieldMappingColumns();
        
        /// <summary>
        /// Both query values are converted to long before the method runs, so a non-numeric value
        /// fails the request during conversion.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "takePhoto?userId={userId}&integrationId={integrationId}", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        String TakePhoto(long userId, long integrationId);

        [OperationContract]
        [WebInvoke(UriTemplate = "getUserId", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        long GetUserId();

        /// <summary>
        /// The id comes in as a path string, and the result uses Access.Devices, not the db.Devices
        /// accepted by TestConnect.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "listChild/{id}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<Access.Devices> ListChildDevices(String id);

        /// <summary>
        /// All three operations share the catracaFacial template and are dispatched by verb. POST
        /// takes one device from the body and returns an array.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate= "catracaFacial", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Access.Devices[] CreateBlockFacial(Access.Devices device);
        /// <summary>
        /// PUT reads a JSON array of devices from the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "catracaFacial", Method = "PUT", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult UpdateBlockFacial(Access.Devices[] deviceArray);
        /// <summary>
        /// DELETE takes the id from the path and binds no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate="catracaFacial/{id}", Method = "DELETE", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult DeleteBlockFacial(String id);

        /// <summary>
        /// The group ids come in as the POST body, for example [1, 2].
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "listGroups", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ListResult<Access.Groups> ListGroups(long[] payload);

        /// <summary>
        /// The parameters object is the whole JSON body, and the result is a JSON array of items.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "multipleIsEscort", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        List<MultipleIsEscortResponseItem> MultipleIsEscort(MultipleIsEscortParameters payload);

        /// <summary>
        /// The parking id arrives as a path string, and the result is a bare JSON true or false.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "isParkingFull/{idParking}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        bool IsParkingFull(string idParking);

        /// <summary>
        /// visitors is converted from the query string to bool, for example visitors=true. The
        /// returned Stream is written to the response as raw bytes rather than serialized as JSON.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "exportSaas?visitors={visitors}", Method = "GET", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        Stream ExportSaas(bool visitors);

    }
}
