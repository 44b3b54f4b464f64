/*
 * Records each vehicle entry or exit at a parking, built from a device access log. CreateNewEvent
 * fills the event from the vehicle, the log and the reader that raised it, then saves it. Validate
 * rejects an event whose user or group differs from the vehicle's own. For entries, SaveComplete
 * copies the event's user, vehicle and group onto the linked VehicleLocation row through
 * VehicleLocation.UpdateDatabase.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using Log = BrileDex.iDSecure.db.Logs;
using sdk_BrileDex.SDK.Auxiliar.API;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class VehicleParkingEvs : DALobject, IDAL
    {
        public VehicleParkingEvs()
        {
        }

        /// <summary>
        /// User and group come from the vehicle when it has an id. Without a user, the log's user
        /// is taken and, if no group is set yet, the first group of type 2 that this user belongs
        /// to.
        /// </summary>
        public static long CreateNewEvent(Log log, Devices dev, Users user, Vehicles vehicle)
        {
            VehicleParkingEvs vehicleparking = new VehicleParkingEvs();

            if (vehicle != null)
            {
                if (vehicle.id.HasValue)
                {
                    vehicleparking.idVehicle = Convert.ToInt64(vehicle.id);

                    if (vehicle.idUser.HasValue)
                    {
                        vehicleparking.idUser = vehicle.idUser;
                    }

                    if (vehicle.idGroup.HasValue)
                    {
                        vehicleparking.idGroup = vehicle.idGroup;
                    }
                }
            }

            if (!vehicleparking.idUser.HasValue)
            {
                vehicleparking.idUser = log.idUser;

                if (vehicleparking.idUser.HasValue)
                {
                    if (!vehicleparking.idGroup.HasValue)
                    {
                        DataTable dtGroup = DAL.Select("SELECT g.id FROM Groups g INNER JOIN UserGroups ug ON ug.idGroup = g.id AND g.idType = 2 INNER JOIN Users u ON ug.idUser = u.id AND g.idType = 2 AND u.id = " + vehicleparking.idUser);

                        if (dtGroup.Rows.Count > 0)
                        {
                            if (dtGroup.Rows[0].ItemArray.Count() > 0)
                            {
                                vehicleparking.idGroup = Convert.ToInt64(dtGroup.Rows[0].ItemArray[0]);
                            }
                        }
                    }
                }
            }

            vehicleparking.time = log.time;
            vehicleparking.manualEntry = false;
            // The log's reader number is 1-based: reader 1 reads dev.readers[0]. That reader's
            // relay gives the parking and whether the event is an entry or an exit.
            DeviceRelays deviceRelay = dev.readers[log.reader - 1];
            vehicleparking.idParking = Convert.ToInt64(deviceRelay.idParking);
            vehicleparking.status = deviceRelay.vehicleInOut;

            // Returns whatever DAL.Save returns for the new event.
            return DAL.Save(vehicleparking);
        }
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idParking { get; set; }
        [Column]
        public long? idVehicle { get; set; }
        [Column]
        public long? idUser { get; set; }
        [Column]
        public long? idGroup { get; set; }
        [Column]
        public DateTime time { get; set; }
        [Column]
        public int status { get; set; }
        [Column]
        public bool manualEntry { get; set; }

        /// <inheritdoc />
        public override string TAG => $"VehicleParkingEvs";

        public void CanDelete(long id, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }

        /// <summary>
        /// Only an entry with an id looks for the VehicleLocation row whose idVehicleParkingEv is
        /// this event. UpdateDatabase then saves that row with the event's current user, vehicle
        /// and group, or skips the save when both user and vehicle are null.
        /// </summary>
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            if (status == (int) ParkingEventType.In)
            {
                if (id.HasValue)
                {
                    var vehicleLocation = DAL.List<VehicleLocation>($"idVehicleParkingEv = {id}").FirstOrDefault();
                    if (vehicleLocation != null)
                    {
                        vehicleLocation.idGroup = idGroup;
                        vehicleLocation.idVehicle = idVehicle;
                        vehicleLocation.idUser = idUser;
                        VehicleLocation.UpdateDatabase(vehicleLocation, status, false);
                    }
                }
            }
        }

        /// <summary>
        /// Each check applies only when both sides have a value: a vehicle owned by user 3 rejects
        /// an event for user 4, but an event with no user passes. The same holds for the group,
        /// each with its own translated message.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            if (idVehicle != null)
            {
                var vehicle = DAL.Load<Vehicles>(Convert.ToInt32(idVehicle));
                if (vehicle.idUser != null)
                {
                    if (idUser != null)
                    {
                        if (vehicle.idUser != idUser)
                            throw new DALException(Localization.Translate("VehicleOwnerIsNotSelectedUser"));
                    }
                }
                if (vehicle.idGroup != null)
                {
                    if (idGroup != null)
                    {
                        if (vehicle.idGroup != idGroup)
                            throw new DALException(Localization.Translate("VehicleGroupIsNotSelectedCompany"));
                    }
                }
            }
        }
    }
}
