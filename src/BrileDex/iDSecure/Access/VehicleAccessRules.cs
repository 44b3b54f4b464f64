/*
 * Maps the link table that attaches access rules to vehicles, one row per pair; the database
 * deletes a row when its access rule or vehicle is deleted.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDAccess;
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL =
        "CONSTRAINT `fkVehicleAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,\r\nCONSTRAINT `fkVehicleAccessRules2` FOREIGN KEY(`idVehicle`) REFERENCES `vehicles` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class VehicleAccessRules
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idAccessRule { get; set; }
        [Column]
        public long idVehicle { get; set; }
        /// <summary>
        /// Both navigation properties return their type's default value and are not loaded from the
        /// database.
        /// </summary>
        public AccessRules AccessRule => default;
        public Vehicles Vehicle => default;
    }
}
