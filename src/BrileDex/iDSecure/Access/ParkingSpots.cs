/*
 * Maps parking spot rows, each tying a spot number in a parking to an optional user and an
 * optional group, and lists them for paged searches. The IDAL hooks are empty, so only Search has
 * behaviour. It returns light objects that hold the joined names rather than the stored ids.
 */
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using sdk_BrileDex.SDK.Auxiliar.API;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.Access
{
    [Table()]
    public class ParkingSpots : DALobject, IDAL, IListResult<ParkingSpots>
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public  long? id { get; set; }
        [Column]
        public long? idUser { get; set; }
        [Column]
        public long? idGroup { get; set; }
        [Column]
        public long? idParking { get; set; }
        [Column]
        public string spotNumber { get; set; } 

        public override string TAG => $"ParkingSpots";
        public string userName { get; set; }
        public string companyName { get; set; }
        public string parkingName { get; set; }

        public void CanDelete(long id, long idOperator)
        {
        }

        /// <summary>
        /// O método que ocorre depois de carregar o objeto. Todos as propriedades populadas.
        /// </summary>
        /// <param name="level">Não implementado.</param>
        public void LoadComplete(int level = 0)
        {
        }

        /// <summary>
        /// Método acontece depois de gravar, 
        /// </summary>
        /// <param name="isPathUpdate">Sinaliza que criou um novo registro para gravar a senha</param>
        /// <param name="idOperator">ID do operador que realizou a operação</param>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        /// <summary>
        /// Validação do objeto antes de Gravar.
        /// </summary>
        /// <param name="db">Caso já exista conexão com o banco, instancia para economizar novas conexões.</param>
        public void Validate(DbConnection db = null)
        {
        }


        /// <summary>
        /// Left joins keep spots without a user or group, while the inner join drops spots whose
        /// parking row is missing. Wrapping the join as ps lets the caller's where and order use
        /// the output aliases such as userName or parkingName.
        /// </summary>
        public ParkingSpots[] Search(ref string where, ref string searchTotal, string order, int limit, int offset,
         ref string value, long idOperator = 1)
        {

            List<ParkingSpots> lst = new List<ParkingSpots>();

            string sql = @"SELECT t1.id, t2.name as userName, t3.name as companyName, t4.name as parkingName, t1.spotNumber as spotNumber 
                        FROM parkingspots t1
                        left outer join users t2 on t2.id = t1.idUser
                        left outer join groups t3 on t3.id = t1.idGroup
                        inner join Parkings t4 on t4.id = t1.idParking";
            // The count query is built from the base join before any where is added.
            searchTotal = "SELECT COUNT(*) FROM (" + sql + ") tc";
            sql = "SELECT * FROM (" + sql + ") ps";
            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;
            if (!string.IsNullOrEmpty(order))
                sql += " ORDER BY " + order;
            DataTable dt = DAL.Select(limit, offset, sql, value);
        
            foreach (DataRow row in dt.Rows)
            {
                ParkingSpots parkingSpot = new ParkingSpots
                {
                    id = Convert.ToInt32(row["id"]),
                    parkingName = row["parkingName"].ToString(),
                    spotNumber = row["spotNumber"].ToString()
                };

                // Null user or company names stay null instead of becoming empty strings.
                if(row["userName"] != DBNull.Value)
                    parkingSpot.userName = row["userName"].ToString();
                if (row["companyName"] != DBNull.Value)
                   parkingSpot.companyName = row["companyName"].ToString();

                lst.Add(parkingSpot);
            }

            return lst.ToArray();
        }
    }
}
