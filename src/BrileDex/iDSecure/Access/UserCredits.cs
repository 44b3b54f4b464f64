/*
 * Maps a stored balance per user and credit, one row each; deleting a credit removes its rows
 * through the foreign key.
 */
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL =
        "CONSTRAINT `fkUserCredits_Credits` FOREIGN KEY (`idCredit`) REFERENCES `Credits` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")
    ]
    public class UserCredits
    {
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idUser { get; set; }
        [Column]
        public long idCredit { get; set; }
        [Column]
        public int balance { get; set; }
    }
}
