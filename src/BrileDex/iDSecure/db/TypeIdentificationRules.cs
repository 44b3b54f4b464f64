using BrileDex.Core.Resources;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json.Linq;
using System;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Classe de associação entre Tipo de Pessoa e Regra de Identificação.
    /// </summary>
    [Table(ConstraintMySQL = "CONSTRAINT `fkTypeIdentificationRules` FOREIGN KEY (`idIdentificationRule`) REFERENCES `identificationrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION," +
"\r\nCONSTRAINT `fkTypeIdentificationRules2` FOREIGN KEY(`idType`) REFERENCES `UserTypes` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION")]
    public class TypeIdentificationRules
    {
        /// <summary>
        /// ID.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        /// <summary>
        /// ID da Regra de Identificação.
        /// </summary>
        [Column]
        public long idIdentificationRule { get; set; }

        /// <summary>
        /// ID do Tipo de Pessoa.
        /// </summary>
        [Column]
        public long idType { get; set; }

        /// <summary>
        /// Regra de Identificação.
        /// </summary>
        public IdentificationRules IdentificationRule
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Tipo de Usuário.
        /// </summary>
        public UserTypeID Type
        {
            get
            {
                // The cast does not check the value, so an idType with no matching UserTypeID
                // member still comes back as that number.
                return (UserTypeID)idType;
            }
        }
    }
}
