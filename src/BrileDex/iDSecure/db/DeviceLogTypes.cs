/*
 * Stores links between a device and a log type and keeps them in sync. From builds unsaved links
 * that hold only a log type id. Validate limits how many links one device may have. Set rewrites
 * all links of one log type: it saves one row per given device, then deletes that log type's other
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data.Common;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;


namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe referente ao model do banco de dado de Relacionamento entre Dispositivos e Tipos de Eventos apresentados na tela de monitoramento
    /// </summary>
    [Table()]
    public class DeviceLogTypes : DALobject,IDAL
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column()]
        public long idDevice { get; set; }
        [Column()]
        public long idLogType { get; set; }

        public BrileDex.iDSecure.db.Devices Device
        {
            get
            {
                return null;
            }
        }

        public BrileDex.iDSecure.db.LogTypes LogType
        {
            get
            {
                return null;
            }
        }

        public override string TAG
        {
            get
            {

             
                    // A null id yields an empty string, because Nullable<long>.ToString returns ""
                    // when there is no value.
                    return id.ToString();

                

            }

        }

        public DeviceLogTypes() { }

        public DeviceLogTypes(long _idLogType)
        {
            this.idLogType = _idLogType;

        }

        /// <summary>
        /// Builds one object per number, each with idLogType set and idDevice left at 0; an empty
        /// call gives an empty array.
        /// </summary>
        public static DeviceLogTypes[] From(params long[] numbers)
        {

            List<DeviceLogTypes> times = new List<DeviceLogTypes>();

            for (int i = 0; i < numbers.Length; i++)
                times.Add(new DeviceLogTypes(numbers[i]));

            return times.ToArray();

        }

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
            // Counts the rows already stored for this device; with 11 or more present, the
            // translated message is thrown as a DALException.
            if (DAL.Count<DeviceLogTypes>("idDevice = " + this.idDevice) > 10)
                throw new DALException(Localization.Translate("CannotInsertMoreThan10LogTypes"));
        }


        public static void Set(long? idLogType, long idOperator, long[] devicesId)
        {

            if (!idLogType.HasValue)
                return;

            string unicosId = "";

            if(devicesId!=null)
            {

                for (int i = 0; i < devicesId.Length; i++)
                {


                    DeviceLogTypes dl = new DeviceLogTypes()
                    {
                        idLogType = idLogType.Value,
                        idDevice = devicesId[i],
                    };

                    // Only saves that return a positive result add the row's id to the keep list,
                    // so saved ids 5 and 7 give "5,7,".
                    if (DAL.Save(dl, idOperator, true) > 0)
                    {
                        unicosId = unicosId + dl.id.ToString() + ",";
                    }

                }


            }
            

            if (unicosId.Length > 0)
            {
                // Drops the trailing comma, so "5,7," becomes " AND NOT id IN(5,7)". When nothing
                // was saved, the DELETE removes every link of this log type.
                unicosId = " AND NOT id IN(" + unicosId.Substring(0, unicosId.Length - 1) + ")";
            }

            DAL.ExecuteNonQuery("DELETE FROM DeviceLogTypes WHERE idLogType=" + idLogType + unicosId);


        }   

    }
}
