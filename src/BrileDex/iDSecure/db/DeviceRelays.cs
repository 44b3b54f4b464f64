/*
 * Stores the reader and relay entries of each device, each linking a source area to a target area;
 * on MySQL the rows are tied to devices with cascading delete. UpdateTable and AlterTable migrate
 * older data by version thresholds, and AlterTable also removes rows whose device no longer
 * exists. Set replaces a device's whole relay list: it saves the given entries and then deletes
 * every other row of that device, so callers pass the complete list. From and Default build
 * unsaved entries, Get reads a device's entries ordered by reader, and UpdateChildren pushes a
 * target area down to the relays of child devices.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [TableAttribute(ConstraintMySQL = "CONSTRAINT `fkRelays` FOREIGN KEY (`idDevice`) REFERENCES `devices` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class DeviceRelays : DALobject, IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

            if (Versao < 154)
            {
                // Relays of child devices, meaning those whose device has a parentDeviceId, all
                // get reader 1.
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays set reader = 1 where idDevice in (select id from Devices where parentDeviceId is not null)");
            }
            if (Versao < 165)
            {
                // Timeouts are multiplied by 1000, so 3 becomes 3000, which is the scale of the
                // 3000 default on the timeout property.
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays set timeout = timeout * 1000");
            }
            if (Versao < 171)
            {
                // When both blocks apply, this runs after the scaling above. A child device's
                // relay with timeout 0 stays 0 after scaling and is then raised to 3000 here.
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays SET timeout = 3000 WHERE timeout < 1000 AND idDevice IN (SELECT id FROM devices WHERE parentDeviceId IS NOT NULL);");
            }
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            // Runs on every upgrade, with no version check, and removes relays whose device row is
            // gone.
            DAL.TryExecute("DELETE FROM DeviceRelays WHERE NOT idDevice IN (SELECT id FROM Devices)");
            if (Versao < 75)
            {
                // Relays of devices flagged urn take the same flag.
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays set urn = 1 where idDevice in (select id from Devices where urn = 1)");
            }
            if (Versao < 133)
            {
                // The two updates split the rows. Flags go off for non-urn relays or relays of the
                // four listed models, and on for urn relays of any other model, so a urn relay on
                // an iDFit ends up off.
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays set allowVisitorMainReader = 0, unbindCardMainReader = 0 " +
                    "where urn <> 1 or idDevice in (select id from Devices where model in (" + (int)IDeviceProduct.iDFlexS + "," + (int)IDeviceProduct.iDFlexV + "," + (int)IDeviceProduct.iDFit + "," + (int)IDeviceProduct.iDF11 + ") )");
                DAL.ExecuteNonQuery2(db, "UPDATE DeviceRelays set allowVisitorMainReader = 1, unbindCardMainReader = 1 " +
                    "where urn = 1 and idDevice not in (select id from Devices where model in (" + (int)IDeviceProduct.iDFlexS + "," + (int)IDeviceProduct.iDFlexV + "," + (int)IDeviceProduct.iDFit + "," + (int)IDeviceProduct.iDF11 + ") )");
            }
        }
        public void CreateTable(string language, DbConnection db = null)
        {
        }
        public void CreateIndexes(DbConnection db = null) { }


        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute]
        public long idDevice { get; set; }

        [ColumnAttribute]
        public int reader { get; set; }

        [ColumnAttribute]
        public int relay { get; set; }

        [ColumnAttribute]
        public long idAreaFrom { get; set; }

        [ColumnAttribute]
        public long idAreaTo { get; set; }

        [ColumnAttribute]
        public int vehicleInOut { get; set; }

        [ColumnAttribute]
        public long? idParking { get; set; }

        [ColumnAttribute]
        public int timeout { get; set; } = 3000;

        [ColumnAttribute]
        public bool urn { get; set; }

        [ColumnAttribute]
        public string interlocks { get; set; }

        [ColumnAttribute]
        public string doorSensor { get; set; }

        [ColumnAttribute]
        public string doorSensorNo { get; set; }

        [ColumnAttribute]
        public string buttonHole { get; set; }

        [ColumnAttribute]
        public string buttonHoleNo { get; set; }

        [ColumnAttribute]
        public bool allowVisitorMainReader { get; set; }
        [ColumnAttribute]
        public bool unbindCardMainReader { get; set; }

        public override string TAG => id.ToString();


        /// <summary>
        /// Builds one unsaved entry per area number, with reader and relay counted from 1. From(5,
        /// 7) gives area 5 to 6 on reader and relay 1, and area 7 to 8 on reader and relay 2.
        /// idDevice is left 0, and Set fills it in.
        /// </summary>
        public static DeviceRelays[] From(params long[] numbers)
        {
            var res = new List<DeviceRelays>();
            for (int i = 0; i < numbers.Length; i++)
            {
                res.Add(new DeviceRelays { idAreaFrom = numbers[i], idAreaTo = numbers[i] + 1, reader = i + 1, relay = i + 1, timeout = 3000 });
            }
            return res.ToArray();
        }

        /// <summary>
        /// Builds an unsaved entry that uses area 1 as both source and target and the same number
        /// for reader and relay.
        /// </summary>
        public static DeviceRelays Default(long nDevice, int nReaderRele) => new DeviceRelays { idDevice = nDevice, idAreaFrom = 1, idAreaTo = 1, reader = nReaderRele, relay = nReaderRele };

        /// <summary>
        /// Returns null, not an empty array, when no device id is given.
        /// </summary>
        public static DeviceRelays[] Get(long? _idDevice) => !_idDevice.HasValue ? null : DAL.Array<DeviceRelays>(@"idDevice=" + _idDevice, "reader");
        /// <summary>
        /// Only the first nMax entries are saved. Any stored row that is beyond that limit, or
        /// whose save returns 0 or less, is left out of the keep list and deleted. A null values
        /// array saves and deletes nothing.
        /// </summary>
        public static void Set(long? _idDevice, long idOperator, DeviceRelays[] values, int nMax)
        {
            if (!_idDevice.HasValue)
                return;

            string sIds = "";
            if (values != null)
            {
                int i;
                for (i = 0; i < values.Length && i < nMax; i++)
                {
                    // corrige erro caso perca o relacionamento!
                    if (!values[i].id.HasValue || values[i].idDevice == 0)
                        values[i].idDevice = _idDevice.Value;
                    if (DAL.Save(values[i], idOperator, true, false) > 0)
                        sIds += values[i].id.ToString() + ",";
                }

                // With ids 10 and 11 kept, the delete gets AND NOT id IN(10,11). If nothing was
                // kept, the clause is left out and every relay of the device is deleted.
                if (sIds.Length > 0)
                    sIds = " AND NOT id IN(" + sIds.Substring(0, sIds.Length - 1) + ")";
                DAL.ExecuteNonQuery(@"DELETE FROM DeviceRelays WHERE idDevice=" + _idDevice + sIds);
            }
        }

        // depois de alterar a área de um leitor principal, é preciso alterar a referência interna (-devices-)
        public static void UpdateChildren(long? _idDevice, int idAreaTo, long idOperator)
        {
            // Reading .Value throws when _idDevice is null. The join selects the relays of devices
            // whose parentDeviceId is the given device.
            var lRele = DAL.Array<DeviceRelays>(String.Format(@"SELECT dr.* FROM DeviceRelays dr INNER JOIN Devices d ON d.id = dr.idDevice WHERE d.parentDeviceId = {0}", _idDevice.Value));
            for (int i = 0; i < lRele.Length; i++)
            {
                lRele[i].idAreaTo = idAreaTo;
                DAL.Save(lRele[i], idOperator, true, false);
            }
        }
    }
}
