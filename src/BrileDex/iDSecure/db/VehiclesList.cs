/*
 * Runs the paged vehicle search behind a grid and maps each row, with its card number, into a
 * VehiclesList. The free-text term comes from the search[value] parameter of the current web
 * request, not from the value argument. When a term is present, value is overwritten with the LIKE
 * pattern. Rows come from DAL with that pattern bound as @value1. Afterwards where is replaced by
 * a count of distinct matching vehicles, and searchTotal by a count of all vehicles.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe que lista os Veículos.
    /// </summary>
    public class VehiclesList : IListResult<VehiclesList>
    {
        #region Properties
        /// <summary>
        /// ID do Veículo.
        /// </summary>
        public long? id { get; set; }

        /// <summary>
        /// ID do Usuário.
        /// </summary>
        public long? idUser { get; set; }

        /// <summary>
        /// ID do Grupo.
        /// </summary>
        public long? idGroup { get; set; }

        /// <summary>
        /// Placa do veículo.
        /// </summary>
        public string plate { get; set; }

        /// <summary>
        /// Marca do veículo.
        /// </summary>
        public string brand { get; set; }

        /// <summary>
        /// Modelo do veículo.
        /// </summary>
        public string model { get; set; }

        /// <summary>
        /// Cor do veículo.
        /// </summary>
        public string color { get; set; }

        /// <summary>
        /// Número da Credencial.
        /// </summary>
        public string tag { get; set; }

        /// <summary>
        /// Número da Credencial em texto.
        /// </summary>
        public string tagStr { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Faz a busca para montar o Grid na página principal
        /// </summary>
        /// <param name="where">Parte em SQL da busca.</param>
        /// <param name="searchTotal">Parte em SQL da busca para calcular o total de registros.</param>
        /// <param name="value">Busca genérica.</param>
        /// <param name="limit">Número máximo de registros.</param>
        /// <param name="offset">Número de registros a serem pulados.</param>
        /// <returns>Array contendo o resultado da busca em SQL.</returns>
        public VehiclesList[] Search(ref string @where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            var paramSearch = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["paramSearch"];
            // A missing or empty term leaves searchWhere empty, so every vehicle is listed.
            var dataTableParam = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["search[value]"];

            string searchWhere = "";
            string searchValue = "";

            // Cards is LEFT JOINed, so a vehicle without a card still appears with null number
            // columns. A vehicle with several cards appears once per card.
            string query = "Select v.id id, v.idUser idUser, v.idGroup idGroup, v.plate plate,v.brand brand,v.model model,v.color color, c.number, c.numberStr ";
            string fromQuery = @"FROM Vehicles v LEFT JOIN Cards c on v.id=c.idVehicle
                                                LEFT JOIN Users u on u.id=v.idUser
                                                LEFT JOIN Groups g on v.idGroup = g.id ";

            if (!string.IsNullOrEmpty(dataTableParam))
            {
                // The term is tested against card numbers, the vehicle's plate, brand, model and
                // color, the group name and the owner's name.
                searchWhere = @"WHERE c.numberStr LIKE @value1 OR
                                         c.number LIKE @value1 OR plate LIKE @value1 OR brand LIKE @value1 OR model LIKE @value1 OR
                                         color LIKE @value1 OR g.name LIKE @value1 OR u.name LIKE @value1 ";

                // For "ABC", both searchValue and the caller's value become "%ABC%".
                searchValue = "%" + dataTableParam + "%";
                value = searchValue;
            }

            string orderBy = "";
            if (!string.IsNullOrEmpty(order))
            {
                // tag and tagStr map to card columns: "tagStr" or "TAGSTR asc" sorts by
                // c.numberStr, but its descending form is matched only as exactly "tagStr desc".
                // Any other single column with an optional direction is prefixed with v., and
                // anything else adds no ORDER BY.
                if (Regex.IsMatch(order, @"^\s*tagStr(\s+asc)?\s*$", RegexOptions.IgnoreCase))
                    orderBy = " ORDER BY c.numberStr";
                else if (order == "tagStr desc")
                    orderBy = " ORDER BY c.numberStr desc";
                else if (Regex.IsMatch(order, @"^\s*tag(\s+asc)?\s*$", RegexOptions.IgnoreCase))
                    orderBy = " ORDER BY c.number";
                else if (Regex.IsMatch(order, @"^\s*tag\s+desc\s*$", RegexOptions.IgnoreCase))
                    orderBy = " ORDER BY c.number desc";
                else if (Regex.IsMatch(order, @"^\s*\w+(\s+(asc|desc))?\s*$", RegexOptions.IgnoreCase))
                    orderBy = " ORDER BY v." + order;
            }

            // searchValue is an empty string when no term was given.
            DataTable data = DAL.Select(limit, offset, query + fromQuery + searchWhere + orderBy, searchValue);

            var l = new List<VehiclesList>();
            for (int i = 0; i < data.Rows.Count; i++)
            {
                // tag and tagStr come from the card's number and numberStr columns.
                l.Add(new VehiclesList()
                {
                    id = Util.GetLong(data.Rows[i]["id"]),
                    idUser = Util.GetLong(data.Rows[i]["idUser"]),
                    idGroup = Util.GetLong(data.Rows[i]["idGroup"]),

                    plate = Util.GetString(data.Rows[i]["plate"]),
                    brand = Util.GetString(data.Rows[i]["brand"]),
                    model = Util.GetString(data.Rows[i]["model"]),
                    color = Util.GetString(data.Rows[i]["color"]),
                    tag = Util.GetString(data.Rows[i]["number"]),
                    tagStr = Util.GetString(data.Rows[i]["numberStr"])
                });
            }

            where = @"SELECT COUNT(*) FROM ( SELECT distinct v.id FROM Vehicles v 
                                                LEFT JOIN Cards c on v.id=c.idVehicle
                                                LEFT JOIN Users u on u.id=v.idUser
                                                LEFT JOIN Groups g on v.idGroup = g.id) e";
            // With a term, the count applies the same searchWhere, so the paging total matches the
            // filtered rows; without one, it counts all distinct vehicles.
            if (!string.IsNullOrEmpty(searchValue))
            {
                where = @"SELECT COUNT(*) FROM ( SELECT distinct v.id FROM Vehicles v 
                                                LEFT JOIN Cards c on v.id=c.idVehicle
                                                LEFT JOIN Users u on u.id=v.idUser
                                                LEFT JOIN Groups g on v.idGroup = g.id " + searchWhere + ") e";
            }

            // searchTotal always counts every vehicle, whatever the search term.
            searchTotal = "SELECT Count(distinct(v.id)) FROM Vehicles v ";

            return l.ToArray();
        }
        #endregion
    }
}
