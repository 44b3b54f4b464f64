/*
 * Maps the link table that attaches access rules to devices, one row per pair; the database
 * deletes a row when its access rule or device is deleted.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL =
        "CONSTRAINT `fkDeviceAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,\r\nCONSTRAINT `fkDeviceAccessRules2` FOREIGN KEY(`idDevice`) REFERENCES `devices` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class DeviceAccessRules
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idAccessRule { get; set; }	
        [Column]
        public long idDevice { get; set; }
        /// <summary>
        /// Both navigation properties return their type's default value and are not loaded from the
        /// database.
        /// </summary>
        public AccessRules AccessRule => default;
        public Devices Devices => default;
    }
}
