using System.ServiceModel.Web;
using System.Data.Common;
using BrileDex.iDAccess;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Access.NewSync;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Regra de Acesso para as pessoas.
    /// </summary>
    [Table(ConstraintMySQL =
        @"CONSTRAINT `fkGroupAccessRules` FOREIGN KEY (`idAccessRule`) REFERENCES `accessrules` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION,
CONSTRAINT `fkGroupAccessRules2` FOREIGN KEY(`idGroup`) REFERENCES `groups` (`id`) ON DELETE CASCADE ON UPDATE NO ACTION"
        )]
    public class GroupAccessRules : DALobject, IDALCheck, IConvertDevice<BrileDex.iDAccess.Group_Access_Rules>
    {
        /// <summary>
        /// Link between a group and an access rule. The foreign keys cascade, so deleting either
        /// side removes the link.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {

        }

        /// <summary>
        /// Seeds the link from group 1 to access rule 1. With the foreign keys in place, both rows
        /// must already exist.
        /// </summary>
        public void CreateTable(string language, DbConnection db = null)
        {
            GroupAccessRules obj = new GroupAccessRules();
            obj.idAccessRule = 1;
            obj.idGroup = 1;
            DAL.Save(db, obj);
        }

        /// <summary>
        /// Criar todos o indexes do banco de dados
        /// </summary>
        /// <param name="db"></param>
        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }
        [Column]
        public long idAccessRule { get; set; }  
        [Column]
        public long idGroup { get; set; }

        /// <summary>
        /// Indica se, nesse grupo vai possuir a obrigatoriedade de escolta para controlar o acesso em questão.
        /// Dependendo da maneira que vai ser montado, como a tabela anterior, ela é utilizada para realizar o 
        /// acesso quando é necessário apenas uma pessoa de um grupo, por exemplo, para entrada de escolta, 
        /// necessário apenas 1 pessoa, que faz parte do grupo 3.
        /// </summary>
        [Column]
        public int? isEscort { get; set; } //Até versao 4.5.3 era bool ou TinyInt(1). Acima não é mais bool para não dar erro nas regras compostas      

        /// <summary>
        /// Always null, so serialisation only ever carries idAccessRule and idGroup.
        /// </summary>
        public AccessRules AccessRule { get { return null; } }  //Toda vez que realizar um ToString, dá erro por referência circular, sendo necessário retornar apenas o ID em questão, 
        public Groups Group { get { return null; } }    //Toda vez que realizar um ToString, dá erro por referência circular, sendo necessário retornar apenas o ID em questão, e assim o CLIENTE buscar no obj já carregado

        public override string TAG { get { return this.id.ToString(); } }

        /// <summary>
        /// Only the two ids are sent to the device; isEscort stays on the server.
        /// </summary>
        public Group_Access_Rules ConvertDevice()
        {
            Group_Access_Rules obj = new Group_Access_Rules();
            obj.access_rule_id = this.idAccessRule;
            obj.group_id = this.idGroup;
            return obj;
        }
    }
}
