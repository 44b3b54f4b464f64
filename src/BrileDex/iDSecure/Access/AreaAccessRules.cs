/*
 * Maps the link table between access rules and areas and turns each row into the Area_Access_Rules
 * shape used by devices. IsEqual compares a row with a device record by the two foreign keys only,
 * ignoring id. ConvertDevice builds that record from the same two keys. Of the table hooks, only
 * CreateTable does any work: it saves one starter link.
 */
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Both foreign keys cascade on delete, so removing an access rule or an area also removes its
    /// link rows here.
    /// </summary>
    [Table(ConstraintMySQL = @"CONSTRAINT `fkAreaAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,
CONSTRAINT `fkAreaAccessRules2` FOREIGN KEY(`idArea`) REFERENCES `areas` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class AreaAccessRules : IConvertDevice<BrileDex.iDAccess.Area_Access_Rules>, ISendFullEqual<Area_Access_Rules>, IDALCheck
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column()]
        public long idAccessRule { get; set; }

        [Column()]
        public long idArea { get; set; }

        public AccessRules AccessRule {
            get { return null; }
        }

        public Areas Areas {
            get { return null; }
        }

        public bool IsEqual(Area_Access_Rules areaAccessRule)
        {
            return this.idAccessRule == areaAccessRule.access_rule_id && this.idArea == areaAccessRule.area_id;
        }

        public Area_Access_Rules ConvertDevice()
        {
            var areaAccessRule = new Area_Access_Rules() { area_id = this.idArea };
            areaAccessRule.access_rule_id = this.idAccessRule;
            return areaAccessRule;
        }

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            // Saves a row linking access rule 1 to area 1 once the table exists. Both foreign keys
            // require that rows with id 1 already exist in accessrules and areas.
            DAL.Save<AreaAccessRules>(db, new AreaAccessRules() { idAccessRule = 1, idArea = 1 }, 0);
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }
    }
}
