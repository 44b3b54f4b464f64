/*
 * Defines a device-sync hook and three generic WCF REST contracts for entity create, read, update,
 * delete and list. Each contract maps its operations onto HTTP verbs and routes relative to the
 * endpoint's base address. Operations that share a path are told apart by verb, by a trailing {id}
 * segment or by a query literal. The contracts differ only in List: IDALWebAPI2 returns a summary
 * type L, IDALWebAPI3 returns L for ids posted to a list route, and IDALWebAPI returns T itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Data.SQLite;
using System.ServiceModel;
using System.ServiceModel.Web;
using BrileDex.Core.Hardware;
using BrileDex.Core.OnvifMedia;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using BrileDex.iDSecure.db;
using BrileDex.Core.Printer.Card;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Alloc receives a Syncs record. Sync handles one item by id and hardware, returns a success
    /// flag and gives its message through the out info. idAtDevice and pis are nullable, so either
    /// may be absent.
    /// </summary>
    public interface ISendSync
    {
        void Alloc(Syncs sync);
        bool Sync(long id, long? idAtDevice, SyncStatus st, GenericHardware hardware, long? pis, out string info);
    }


    /// <summary>
    /// The new() constraints require T and L to have parameterless constructors, so instances can
    /// be created without arguments.
    /// </summary>
    [ServiceContract]
    public interface IDALWebAPI2<T,L> where T : new() where L:new()
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Insert(T obj);

       
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Save(T obj);


       
        /// <summary>
        /// Test shares Insert's verb and empty path and differs only by the Onlytest=true query
        /// literal. That literal lets the dispatcher send a test request here instead of to Insert.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "?Onlytest=true", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Test(T obj);

  
        /// <summary>
        /// Insert, Save and List also use the empty path, so only this Method string selects
        /// Update.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PATH", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Update(T obj);

        /// <summary>
        /// The {id} segment binds to the string parameter as text; for example, DELETE on the base
        /// address plus /42 gives "42".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        StatusResult Delete(String id);

        /// <summary>
        /// Load and List share GET, and they are told apart by whether an {id} segment follows the
        /// base address.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        T Load(String id);


        /// <summary>
        /// Returns results wrapped in ListResult of the separate type L, not T.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ListResult<L> List();
    }

    [ServiceContract]
    public interface IDALWebAPI3<T, L> where T : new() where L : new()
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Insert(T obj);


        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Save(T obj);



        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "?Onlytest=true", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Test(T obj);


        [OperationContract]
        [WebInvoke(Method = "PATH", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Update(T obj);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        StatusResult Delete(String id);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        T Load(String id);


        /// <summary>
        /// List takes the ids as a long[] JSON body posted to "list". A GET to that path would
        /// instead bind to Load with the id "list".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "list", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ListResult<L> List(long[] payload);
    }

   [ServiceContract]
    public interface IDALWebAPI<T> where T : new()

    {

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Insert(T obj);


        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Save(T obj);



        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "?Onlytest=true", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Test(T obj);

        [OperationContract]
        [WebInvoke(Method = "PATH", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        StatusResult Update(T obj);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        StatusResult Delete(String id);

        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "{id}", ResponseFormat = WebMessageFormat.Json)]
        T Load(String id);


          [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        ListResult<T> List();
    }
}
