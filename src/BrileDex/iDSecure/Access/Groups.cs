/*
 * Extends the group record with parking spots and with the search behind the group list. For type
 * 2 groups, LoadComplete fills parkingSpotsList and parkingSpots from the ParkingSpots table.
 * SaveComplete deletes and rewrites those rows from the list the caller sent, so a save replaces
 * the group's spots rather than merging them. Search builds a filtered, paged query and adds user
 * and visitor counts for each group. Every insert, update or delete marks all devices for a full
 * sync.
 */
namespace BrileDex.iDSecure.Access;

using BrileDex.Core.Resources;
using BrileDex.iDSecure.Access.NewSync;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.ServiceModel;
using System.ServiceModel.Web;

[BrileDex.iDSecure.db.TableAttribute]
public class Groups : db.Groups, IListResult<Groups>, IDALSync
{
    public long[]? parkingSpots { get; set; }

    public ParkingSpots[]? parkingSpotsList { get; set; }

    /// <summary>
    /// Executado durante a operação de INSERT e UPDATE
    /// </summary>
    /// <param name="db"></param>
    public override void Validate(DbConnection? db = null)
    {
        base.Validate(db);
    }

    /// <summary>
    ///  Executado depois da operação de INSERT e UPDATE
    /// </summary>
    /// <param name="isPathUpdate"></param>
    /// <param name="idOperator"></param>
    public override void SaveComplete(bool isPathUpdate, long idOperator)
    {
        base.SaveComplete(isPathUpdate, idOperator);

        // limpar cache
        base.LoadComplete();

        // Spots are rewritten only for type 2 groups, on a full save, with both arrays present. A
        // path update leaves the stored spots as they are.
        if (idType == 2 && !isPathUpdate && parkingSpots is not null && parkingSpotsList is not null)
        {
            // Deletando todas as vagas do grupo para remover possiveis duplicidades
            DAL.ExecuteNonQuery("DELETE FROM ParkingSpots WHERE idGroup=" + id);

            for (int i = 0; i < parkingSpotsList.Length; i++)
            {
                var parkingSpot = parkingSpotsList[i];
                // Clearing id makes each spot save as a new row, since the old rows were just
                // deleted.
                parkingSpot.id = null;
                parkingSpotsList[i].idGroup = id;

                var GroupHasThisUser = false;

                // A spot with no user is always kept. A spot for a user is kept only if that user
                // is in this group's users. For example, with users [5, 7] and spots for null, 5
                // and 9, the first two are saved and the spot for 9 is dropped.
                if (parkingSpotsList[i].idUser == null)
                {
                    GroupHasThisUser = true; // vaga da rotativa
                }
                else
                {
                    var idUser = Convert.ToInt64(parkingSpotsList[i].idUser);

                    if (this.users != null && this.users.ToList().Contains(idUser))
                    {
                        GroupHasThisUser = true; // grupo possui o idUser
                    }
                }

                // se o grupo tiver o usuario, pode inserir o registro com o idUser marcado
                // Isso evita de deixar registros inconstistentes caso seja alterado os usuario dentro do grupo.
                if (GroupHasThisUser)
                {
                    DAL.Save<ParkingSpots>(parkingSpotsList[i], idOperator, isPathUpdate);
                }
            }
        }
    }

    public override void LoadComplete(int level = 0)
    {
        // Passes level 0 to the base loader, whatever level was asked for.
        base.LoadComplete(0);
        if (idType == 2)
        {
            var parkings = DAL.Array<Parkings>();
            this.parkingSpotsList = DAL.Array<ParkingSpots>("idGroup=" + id);
            this.parkingSpots = parkingSpotsList.Select(p => Convert.ToInt64(p.id)).ToArray();

            foreach (var parkingSpot in parkingSpotsList)
            {
                // Each spot starts with the translated rotating-spot label and takes the user's
                // name only when its idUser is found in usersList. SingleOrDefault throws if that
                // list holds the same id twice.
                parkingSpot.userName = Localization.Translate("VagaRotativa");
                if (parkingSpot.idUser != null)
                {
                    // busca em mais um lugar no array de usuarios 
                    var user = usersList.Where(u => u.id == parkingSpot.idUser).SingleOrDefault();
                    if (user != null)
                    {
                        parkingSpot.userName = user.name;
                    }
                }

                var parking = parkings.Where(p => p.id == parkingSpot.idParking).SingleOrDefault();
                if (parking != null)
                {
                    parkingSpot.parkingName = parking.name;
                }
            }
        }
    }

    /// <summary>
    /// Executado antes da operação de DELETE
    /// </summary>
    /// <param name="id"></param>
    /// <param name="idOperator"></param>
    public override void CanDelete(long id, long idOperator)
    {
        base.CanDelete(id, idOperator);

        // deletar primeiro a tabela linkada
        DAL.ExecuteNonQuery("DELETE FROM ParkingSpots WHERE idGroup=" + id);
    }

    public Groups[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
    {
        // idType is read from the query string of the current web request. The values "undefined"
        // and empty both mean no type filter.
        var idType = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters.Get("idType");

        string sql = "SELECT *, (select count(distinct ps.id) from ParkingSpots ps where ps.idGroup = Groups.id) qtyTotalSpots FROM Groups ";

        // verificar se o operador logado pode consultar somente os grupos overtidos para o valet
        var operatortype = DAL.Array<OperatorTypes>("SELECT ot.id, ot.name, ot.restrictGroups FROM operators o INNER JOIN operatortypes ot ON o.idType = ot.id WHERE o.id = " + idOperator);
        var restrictGroups = operatortype[0].restrictGroups;


        string condicao = "";

        if (!string.IsNullOrEmpty(where))
        {
            condicao = where;
        }

        if (idType != "undefined" && !string.IsNullOrEmpty(idType))
        {
            // Each comma-separated piece is passed through Util.GetInt and joined again with
            // commas before it goes into the IN list.
            idType = String.Join(",", idType.Split(',').Select(x => Util.GetInt(x)));
            if (!String.IsNullOrEmpty(condicao))
            {
                condicao = " idType in (" + idType + ") AND " + condicao;
                searchTotal = " idType in (" + idType + ") ";
            }
            else
            {
                condicao = " idType in (" + idType + ") ";
                searchTotal = " idType in (" + idType + ") ";
            }
        }

        if (restrictGroups)
        {
            var groups = DAL.ToList<long>("SELECT idGroup FROM operatortypegroups WHERE idOperatorType = " + operatortype[0].id);
            // With no linked groups the list becomes NULL, and id in (NULL) matches no row, so a
            // restricted operator with no groups gets an empty result.
            string result = groups.Any() ? string.Join(",", groups.ToArray()) : "NULL";

            if (!String.IsNullOrEmpty(condicao))
            {
                condicao = " id in (" + result + ") AND " + condicao;
                searchTotal = " id in (" + result + ") ";
            }
            else
            {
                condicao = " id in (" + result + ") ";
                searchTotal = " id in (" + result + ") ";
            }
        }

        if (!String.IsNullOrEmpty(condicao))
        {
            sql += " WHERE " + condicao;
            where = condicao;
        }

        // The name search adds a LIKE on @value1, joined with AND when a WHERE is already present,
        // and value is handed to DAL.Select with the query.
        if (!String.IsNullOrEmpty(value))
        {
            if (!String.IsNullOrEmpty(where))
            {
                sql += " AND ";
            }
            else
            {
                sql += " WHERE ";
            }

            sql += "name like @value1";
        }

        // ORDER BY is added only when order holds just word characters, spaces, dots and commas;
        // anything else drops the sort.
        if (!String.IsNullOrEmpty(order) && !order.Contains("'") && !order.Contains(@"\") && Regex.IsMatch(order, @"^[\w\s\.,]+$"))
        {
            sql += " ORDER BY " + order;
        }

        // atualiza valores dos grupos
        DataTable tbl = DAL.Select(limit, offset, sql, value);

        // Counts non-deleted users per group and user type across all groups at once. Each page
        // row then picks its own rows from this table.
        string queryGroups = @"select ug.idGroup, u.idType, count(1) as cnt from users u
                                inner join usergroups ug on ug.idUser = u.id
                                where u.deleted = 0
                                group by ug.idGroup, u.idType";

        DataTable tblGroups = DAL.Select(0, 0, queryGroups, value);

        List<Groups> list = new List<Groups>();

        for (int i = 0; i < tbl.Rows.Count; i++)
        {
            int nUsers = 0;
            int nVisitors = 0;

            DataRow[] rows = tblGroups.Select("idGroup=" + tbl.Rows[i]["id"]);
            foreach (DataRow row in rows)
            {
                // nUsers sums every type and nVisitors counts only type 1. For example, rows (type
                // 0, cnt 10) and (type 1, cnt 3) give 13 users and 3 visitors.
                nUsers += Convert.ToInt32(row["cnt"]);

                if (Convert.ToInt32(row["idType"]) == 1)
                {
                    nVisitors += Convert.ToInt32(row["cnt"]);
                }
            }

            list.Add(new Groups()
            {
                id = Util.GetLong(tbl.Rows[i]["id"]),
                name = (string)tbl.Rows[i]["name"],
                idType = Util.GetInt(tbl.Rows[i]["idType"]),
                nUsers = nUsers,
                nVisitors = nVisitors,
                qtyTotalSpots = Util.GetInt(tbl.Rows[i]["qtyTotalSpots"])
            });
        }

        return list.ToArray();
    }

    #region iDALSync

    public void SyncInsert(long id)
    {
        // Any change to a group marks every device for a full sync rather than sending only this
        // group.
        DeviceMessageFullSync.SetFullSyncAllDevices();
    }

    public void SyncUpdate(long id)
    {
        DeviceMessageFullSync.SetFullSyncAllDevices();
    }

    public void SyncDelete(long id)
    {
        DeviceMessageFullSync.SetFullSyncAllDevices();
    }

    #endregion
}
