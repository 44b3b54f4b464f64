/*
 * Defines parking areas, each with a spot count and flags. CreateTable seeds one row whose name
 * follows the install language. AlterTable sets controlInOutVehicles on every row when upgrading
 * from a version below 100. CanDelete blocks deleting id 1 or any parking that relays point to.
 * Validate rejects saving a parking with fewer than one spot.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using System;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class Parkings : DALobject, IDALCheck, IDAL
    {
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 100)
            {
                DAL.ExecuteNonQuery2(db, "UPDATE Parkings SET controlInOutVehicles=1");
            }
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // Any language other than es-ES or en-US keeps this default name.
            string parkingName = "Estacionamento Padrão";
            if (language == "es-ES")
            {
                parkingName = "Estacionamiento Estándar";
            }
            else if (language == "en-US")
            {
                parkingName = "Standard Parking";
            }

            // The seed row has 10 spots and in/out control switched on, and is saved with operator
            // id 0.
            DAL.Save<Parkings>(db, new Parkings
            {
                name = parkingName,
                parkingSpotsQty = 10,
                controlInOutVehicles = true
            }, 0, false);
        }

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column(200)]
        public string name { get; set; }

        [Column]
        public int parkingSpotsQty { get; set; }

        [Column]
        public bool controlInOutVehicles { get; set; }

        [Column]
        public bool isAde { get; set; }

        [Column]
        public bool isAds { get; set; }

        /// <summary>
        /// Every row returns this same constant as its TAG.
        /// </summary>
        public override string TAG
        {
            get{return "Parkings";}
        }

        public void CanDelete(long id, long idOperator)
        {
            // id 1 is rejected before any query runs.
            if (id == 1)
            {
                throw new DALException(Localization.Translate("CannotDeleteDefaultParking"));
            }

            // Any DeviceRelays row whose idParking equals this id blocks the delete.
            Int64 total = DAL.Count<Parkings>("(id IN (SELECT idParking FROM DeviceRelays WHERE idParking=" + id.ToString() + "))");
            if (total > 0)
            {
                throw new DALException(Localization.Translate("CannotDeleteLinkedParking"));
            }
        }

        public void LoadComplete(int level = 0)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void Validate(DbConnection db = null)
        {
            // For example, 0 spots throws and 1 spot passes.
            if (parkingSpotsQty < 1)
            {
                throw new DALException(Localization.Translate("ParkingMustHaveAtLeastOneSpot"));
            }
        }
    }
}
