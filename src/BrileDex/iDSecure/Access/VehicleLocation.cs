/*
 * Tracks vehicles currently parked, one row per entry, each linked to the parking event that
 * created it. UpdateDatabase holds the only behaviour: an entry event saves a row, and an exit
 * event finds the matching row and deletes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using BrileDex.iDSecure.db;
using Log = BrileDex.iDSecure.db.Logs;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.Tools;
using BrileDex.Core.Resources;
using sdk_BrileDex.SDK.Auxiliar.API;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class VehicleLocation : DALobject, IDAL
    {
        public VehicleLocation()
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long? idParking { get; set; }
        [Column]
        public long? idVehicle { get; set; }
        [Column]
        public long? idUser { get; set; }
        [Column]
        public long? idGroup { get; set; }
        [Column]
        public long isRotatingSpot { get; set; }
        [Column]
        public long? idVehicleParkingEv { get; set; }

        /// <inheritdoc />
        public override string TAG => $"VehicleLocation";

        public void CanDelete(long id, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void Validate(DbConnection db = null)
        {
        }

        /// <summary>
        /// On an exit, builds a filter on parking and vehicle, plus group, plus user unless
        /// twoWayAuth is set; an absent group or user must match NULL. On an entry, the row is
        /// saved only if it names a user or a vehicle. Any other event value does nothing.
        /// </summary>
        internal static void UpdateDatabase(VehicleLocation vehicleLocation, int vehicleInOut, bool twoWayAuth)
        {
            if (vehicleInOut == (int)ParkingEventType.Out)
            {
                string sql = $"idParking = { vehicleLocation.idParking } AND idVehicle = { vehicleLocation.idVehicle }";

                if (vehicleLocation.idGroup.HasValue)
                {
                    sql += $" AND idGroup = {vehicleLocation.idGroup}";
                }
                else
                {
                    sql += " AND idGroup IS NULL ";
                }

                if (!twoWayAuth)
                {
                    if (vehicleLocation.idUser.HasValue)
                    {
                        sql += $" AND idUser = { vehicleLocation.idUser }";
                    }
                    else
                    {
                        sql += " AND idUser IS NULL ";
                    }
                }

                // Ordering by isRotatingSpot descending takes the matching row with the highest
                // value first, e.g. 1 before 0.
                VehicleLocation vehicle = DAL.List<VehicleLocation>(sql).OrderByDescending(v => v.isRotatingSpot).FirstOrDefault();

                if (vehicle != null)
                {
                    if (vehicle.id.HasValue)
                    {
                        DAL.Delete<VehicleLocation>(Convert.ToInt64(vehicle.id), 0);
                        // Returning here skips the not-found log below.
                        return;
                    }
                }

                Logger.AddLogDetail("Cound not find vehicle on the VehicleLocation table using the following restriction: " + sql);
            }
            else if (vehicleInOut == (int)ParkingEventType.In)
            {
                if (vehicleLocation.idUser != null || vehicleLocation.idVehicle != null)
                {
                    DAL.Save(null, vehicleLocation, false);
                }
            }
        }
    }
}
