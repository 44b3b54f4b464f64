/*
 * Maps the link table between access rules and parkings, one row per pair. Both foreign keys
 * cascade on delete, so removing an access rule or a parking also removes its rows here.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL = @"CONSTRAINT `fkParkingAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,
CONSTRAINT `fkParkingAccessRules2` FOREIGN KEY(`idParking`) REFERENCES `parkings` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class ParkingAccessRules
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column()]
        public long idAccessRule { get; set; }

        [Column()]
        public long idParking { get; set; }


        public AccessRules AccessRule {
            get { return null; }
        }

        public Parkings Parkings {
            get { return null; }
        }
    }
}
