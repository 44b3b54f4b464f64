/*
 * Links groups to identification rules, one row per pair, with cascading deletes from both parent
 * tables on MySQL. CreateTable seeds the link between rule 1 and group 1.
 */
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [TableAttribute(ConstraintMySQL = "CONSTRAINT `fkGroupIdentificationRules` FOREIGN KEY (`idIdentificationRule`) REFERENCES `identificationrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,\r\n" +
        "CONSTRAINT `fkGroupIdentificationRules2` FOREIGN KEY(`idGroup`) REFERENCES `groups` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class GroupIdentificationRules : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null) { }
        public void AlterTable(string language, int Versao, DbConnection db = null) { }
        public void CreateTable(string language, DbConnection db = null)
        {
            DAL.Save(db, new GroupIdentificationRules { idIdentificationRule = 1, idGroup = 1 }, 0, false, false);
        }
        public void CreateIndexes(DbConnection db = null) { }

        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute]
        public long idIdentificationRule { get; set; }

        [ColumnAttribute]
        public long idGroup { get; set; }

        /// <summary>
        /// Both navigation properties always return null; only the two id columns carry the link.
        /// </summary>
        public IdentificationRules IdentificationRule { get { return null; } }
        public Groups Group { get { return null; } }
    }
}
