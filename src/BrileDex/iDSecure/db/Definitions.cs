/*
 * Enumerations used by the database layer for alarm causes, access outcomes, change-log kinds,
 * column data types, time units, log details, reader products and group kinds. Most members carry
 * explicit numbers, while ColumnTypes numbers its members by position from 0.
 */
namespace BrileDex.iDSecure.db
{
    public enum AlarmCauseEnum
    {
        Unknown = 0,        //0
        AlarmZone1 = 1,
        AlarmZone2 = 2,
        AlarmZone3 = 3,
        AlarmZone4 = 4,
        AlarmZone5 = 5,
        OpenDoor = 6,       //6
        BreakIn = 7,
        PanicFinger = 8,
        Tampering = 9,      //9
        PanicCard = 10,

        /// <summary>
        /// The device status causes jump to 98 and 99, leaving 11 to 97 unused between them and the
        /// alarm causes.
        /// </summary>
        DeviceOnline = 98,
        DeviceOffline = 99
    };

    public enum IntLogTipo
    {
        NaoIdentificado = 1,
        NaoAutorizado = 2,
        Autorizado = 3,
        Alarme = 4
    }

    public enum ChangeLogType
    {
        Insert = 0,
        Update = 1,
        Delete = 2,
        Error = 3,
        QRCodeCreate = 4,
        QRCodePrint = 5
    }

    public enum ColumnTypes
    {
        auto,
        integer,
        bigint,
        valor,
        varchar,
        text,
        datetime,
        time,
        date,
        bit,
        guid
    }

    public enum CodeUnity
    {
        minutes = 0,
        hour = 1,
        hourDecimal = 2
    }

    public enum FunctionDetail
    {
        NormalLog = 0,
        ManualAuthorization = 1,
        RandomInspect = 2,
    }

    /// <summary>
    /// Produtos de uma leitora (valores de Devices.model: 4 = iDFit, 11 = iDFlex);
    /// as variantes sem número próprio na tabela de modelos usam o do iDFlex
    /// </summary>
    public enum IDeviceProduct
    {
        /// <summary>
        /// Three names share 11, so casting 11 back to this enum cannot tell them apart, and
        /// ToString gives only one of those names.
        /// </summary>
        iDFit = 4,
        iDFlexS = 11,
        iDFlexV = 11,
        iDF11 = 11
    }

    public enum GroupType
    {
        Departamento = 0,
        Grupo = 1,
        Empresas = 2
    }
}
