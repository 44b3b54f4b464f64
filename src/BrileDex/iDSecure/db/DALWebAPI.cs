/*
 * Exposes a generic REST CRUD over any table type T, and each operation runs in the same order:
 * validate the request headers, get the operator id from ServerJWT.Check using T's class name and
 * the needed permission, call DAL, then notify the object through IDALSync when T implements it.
 * Exceptions from any step are caught and answered through ServerError, so callers get a status
 * object, or default/null for reads, instead of an exception. DALWebAPI2 reuses every write
 * operation and only replaces the listing with view type L.
 */
using System;
using System.Net;
using System.ServiceModel.Web;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Implementação genérica do CRUD REST de uma tabela (IDALWebAPI)
    /// A permissão é verificada pelo nome da classe da tabela (ServerJWT.Check)
    /// </summary>
    public class DALWebAPI<T> : UtilWebAPI, IDALWebAPI<T> where T : new()
    {
        /// <summary>
        /// Reads T's public property named id by reflection and converts it with Util.GetLong, with
        /// 0 as the fallback. This lets the permission checks and Save's insert-or-update choice
        /// work without knowing T.
        /// </summary>
        static long IdOf(T obj)
        {
            return Util.GetLong(typeof(T).GetProperty("id")?.GetValue(obj), 0);
        }

        public StatusResult Insert(T obj)
        {
            try
            {
                // No Mono "POST ?Onlytest=true" chega aqui (o literal da query não separa as rotas)
                if (string.Equals(WebOperationContext.Current?.IncomingRequest.UriTemplateMatch?.QueryParameters["Onlytest"], "true", StringComparison.OrdinalIgnoreCase))
                    return Test(obj);
                // Reached when the Onlytest query is not true. A normal insert needs Create
                // permission, the id from DAL.Save is narrowed to int for the StatusResult, and
                // SyncInsert runs only when T implements IDALSync.
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(T).Name, Permission.Create);
                long id = DAL.Save(obj, idOperator);
                (obj as IDALSync)?.SyncInsert(id);
                return new StatusResult(200, "OK", (int)id);
            }
            catch (Exception x) { return ServerError(x); }
        }

        public StatusResult Save(T obj)
        {
            try
            {
                ValidateHeaders();
                // The id is read before the save so the branch below still knows whether the
                // record already existed. With id 0, Edit is checked for 0 and SyncInsert is
                // called; with id 15, SyncUpdate is called.
                long before = IdOf(obj);
                long idOperator = ServerJWT.Check(typeof(T).Name, Permission.Edit, before);
                long id = DAL.Save(obj, idOperator);
                if (before > 0) (obj as IDALSync)?.SyncUpdate(id); else (obj as IDALSync)?.SyncInsert(id);
                return new StatusResult(200, "OK", (int)id);
            }
            catch (Exception x) { return ServerError(x); }
        }

        public StatusResult Test(T obj)
        {
            try
            {
                ValidateHeaders();
                // Needs Create permission like Insert. When T does not implement IDALTest, nothing
                // is tested and 200 is still returned.
                long idOperator = ServerJWT.Check(typeof(T).Name, Permission.Create);
                (obj as IDALTest)?.Test(idOperator);
                return new StatusResult(200, "OK");
            }
            catch (Exception x) { return ServerError(x); }
        }

        public StatusResult Update(T obj)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(T).Name, Permission.Edit, IdOf(obj));
                // Unlike Save, this always reports SyncUpdate, whatever id the object carried.
                long id = DAL.Save(obj, idOperator, false, true);
                (obj as IDALSync)?.SyncUpdate(id);
                return new StatusResult(200, "OK", (int)id);
            }
            catch (Exception x) { return ServerError(x); }
        }

        public StatusResult Delete(String id)
        {
            try
            {
                ValidateHeaders();
                long idOperator = ServerJWT.Check(typeof(T).Name, Permission.Exclude);
                // A non-numeric id becomes 0 through Util.GetLong. SyncDelete is called on a fresh
                // T because only the id is known.
                if (DAL.Delete<T>(Util.GetLong(id, 0), idOperator))
                {
                    (new T() as IDALSync)?.SyncDelete(Util.GetLong(id, 0));
                    return new StatusResult(200, "OK");
                }

                // When DAL.Delete reports false, the HTTP status is set to 404 as well as the
                // body.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return new StatusResult(404, "Not Found");
            }
            catch (Exception x) { return ServerError(x); }
        }

        public T Load(String id)
        {
            try
            {
                ValidateHeaders();
                // id não numérico não cai em DAL.Load(0), que traz o maior id
                bool numeric = long.TryParse(id, out long nId);
                // Permission is checked with nId, which is 0 for a non-numeric id; such an id then
                // yields default(T) and a 404.
                ServerJWT.Check(typeof(T).Name, Permission.Query, nId);
                T obj = numeric ? DAL.Load<T>(nId) : default(T);
                // A null from DAL.Load becomes a 404 status with a null body.
                if (obj == null)
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
                return obj;
            }
            catch (Exception x) { ServerError(x); return default(T); }
        }

        public ListResult<T> List()
        {
            try
            {
                ValidateHeaders();
                // The operator id returned by the Query check is passed to ListResult.Search.
                return ListResult<T>.Search(ServerJWT.Check(typeof(T).Name, Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }
    }

    /// <summary>
    /// Igual a DALWebAPI, mas a listagem é feita pela classe de visualização L
    /// </summary>
    public class DALWebAPI2<T, L> : DALWebAPI<T>, IDALWebAPI2<T, L> where T : new() where L : new()
    {
        /// <summary>
        /// Hides the base List with new, so the L listing is used only when called through
        /// DALWebAPI2 or IDALWebAPI2. Permission is still checked against T's name, not L's.
        /// </summary>
        public new ListResult<L> List()
        {
            try
            {
                ValidateHeaders();
                return ListResult<L>.Search(ServerJWT.Check(typeof(T).Name, Permission.Query));
            }
            catch (Exception x) { ServerError(x); return null; }
        }
    }
}
