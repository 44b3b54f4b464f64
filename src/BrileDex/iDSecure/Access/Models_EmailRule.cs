using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Responsável por armazenar os registros dos acessos que serão enviados por email
    /// </summary>
    [Table]
    public class EmailAccess : IDALCheck, IDAL
    {
        /// <summary>
        /// Not columns: these fields are filled only by LoadComplete.
        /// </summary>
        public Logs log;
        public Users user;
        public Areas area;
        public Devices device;
        public List<Groups> departments;
        public EmailRules emailRule;


        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {

        }

        /// <summary>
        /// Tarefa necessária a cada mudança de versão do iDSM para ajuste de dados quando necessários.
        /// </summary>
        /// <param name="language"></param>
        /// <param name="Versao"></param>
        /// <param name="db"></param>
        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string Language, DbConnection db = null)
        {

        }

        /// <summary>
        /// Criar todos o indexes do banco de dados
        /// </summary>
        /// <param name="db"></param>
        public void CreateIndexes(DbConnection db = null)
        {

        }

        public EmailAccess () { }

        public EmailAccess(Logs log, long idEmailRule)
        {
            this.dtCreation = DateTime.Now;
            // log must not be null; its id is stored as the foreign key idLog.
            this.idLog = Convert.ToInt64(log.id);
            this.idEmailRule = idEmailRule;
            this.integrated = 0; //Recém criado, ainda sem data de integração            
            // No sending attempt has happened yet, so this holds the creation time.
            this.dtIntegration = DateTime.Now;
            // Empty rather than null, so a new record carries no error text.
            this.errDescription = String.Empty;
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        /// <summary>
        /// Data e hora do acesso que será integrado em email depois
        /// </summary>
        [Column]
        public DateTime dtCreation { get; set; }

        /// <summary>
        /// Relacionamento com registro do Log no banco de dados 
        /// </summary>
        [Column]
        public long idLog { get; set; }


        /// <summary>
        /// Relacionamento com qual regra de email foi gerado esse acesso
        /// </summary>
        [Column]
        public long idEmailRule { get; set; }

        /// <summary>
        /// Integrado indica se esse acesso em questão, já é considerado ok pelo sistema, em outras palavras, se ele entrou em quais regras de acessos da forma certa.
        /// </summary>
        [Column]
        public int integrated { get; set; }

        /// <summary>
        /// Data da ultima integração do acesso, em outras palavras, momento da última tentativa de enviá-lo para email
        /// </summary>
        [Column]
        public DateTime dtIntegration { get; set; }

        [Column(1000)]
        public string errDescription { get; set; }
       
        public void CanDelete(long id, long idOperator)
        {
            return;
        }
        public void LoadComplete(int level = 0)
        {
            // SingleOrDefault gives null when the rule or log row is missing and throws when the
            // id matches more than one row.
            this.emailRule = DAL.List<EmailRules>("id=" + this.idEmailRule).SingleOrDefault(); 
            this.log = DAL.List<Logs>("id=" + this.idLog).SingleOrDefault();

            // User, area, device and departments are loaded only when the log row exists;
            // otherwise they keep whatever they held before, which is null on a new object.
            if(this.log != null)
            {
                this.user =  DAL.List<Users>("id = " + this.log.idUser.ToString()).SingleOrDefault();
                this.area = DAL.List<Areas>("id = " + this.log.idArea.ToString()).SingleOrDefault();
                this.device = DAL.List<Devices>("id = " + this.log.idDevice.ToString()).SingleOrDefault(); //Acesso indica o idDevice, na nossa regra envia apenas para o device atingido
                List<UserGroups> userGroups = DAL.List<UserGroups>("idUser = " + this.log.idUser.ToString());
                // A new list on every call, so calling LoadComplete again replaces the departments
                // instead of adding to them.
                this.departments = new List<Groups>();

                foreach (UserGroups userGroup in userGroups)
                {
                    // The query already restricts to idType 0 and the check below repeats it, so
                    // only department groups reach departments. SingleOrDefault throws if more
                    // than one group row has this id.
                    Groups group = DAL.List<Groups>("id = " + userGroup.idGroup + " AND idType = 0").SingleOrDefault();

                    if (group != null)
                        if (group.idType == 0) //Apenas junta grupos que sejam de um departamento
                            this.departments.Add(group);
                }
            }
        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            return;
        }
        public void Validate(DbConnection db = null)
        {
            return;
        }
    }
}
