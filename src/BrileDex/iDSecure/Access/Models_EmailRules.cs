using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using System;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Regras que irão atualizar os acessos de acordo com deterinado critério
    /// </summary>
    [Table]
    public class EmailRules : DALobject, IDALCheck, IDAL
    {        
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

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        /// <summary>
        /// Nome único dado pelo operador para identificar a regra em questão
        /// </summary>
        [Column(200)]
        public string name { get; set; }

        //Valores comuns:
        //  1: Em tempo real
        //  2: Na falta de eventos
        //  4: Diariamente uma vez
        //  8: Semanalmente uma vez
        [Column]
        public int ruleType { get; set; }

        [Column]
        public DateTime? lastProcessed { get; set; } 

        [Column]
        public long? sendTime { get; set; }

        /// <summary>
        /// Para quem devem ser enviados os emails.
        /// </summary>
        [Column(600)]
        public string emailsToSend { get; set; }

        /// <summary>
        /// Caso essa regra seja para enviar emails a respeitos de alarmes?
        /// </summary>
        [Column]
        public bool sendAlarm { get; set; }

        /// <summary>
        /// Caso essa regra seja para enviar emails a respeitos de Intrusões ou pessoas negadas?
        /// </summary>
        [Column]
        public bool sendDenied { get; set; }

        /// <summary>
        /// Caso essa regra seja para enviar emails a respeitos de acessos permitidos ou de liberações?
        /// </summary>
        [Column]
        public bool sendAllowed { get; set; }
        
        /// <summary>
        /// Caso essa regra seja para enviar mesmo as não identificações que aconteceram?
        /// </summary>
        [Column]
        public bool sendNotIdentified { get; set; }

        /// <summary>
        /// Caso essa regra seja para enviar os emails também ao responsável?
        /// </summary>
        [Column]
        public bool sendToResponsable { get; set; }

        /// <summary>
        /// Título do email ao ser enviado
        /// </summary>
        [Column(400)]
        public string title { get; set; }

        /// <summary>
        /// Texto do email ao ser enviado (Após solicitação do email)
        /// </summary>
        [Column(2000)]
        public string body { get; set; }

        /// <summary>
        /// Verdadeiro caso o nome deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeName { get; set; }

        /// <summary>
        /// Verdadeiro caso o Tipo de acesso deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeAccessType { get; set; }

        /// <summary>
        /// Verdadeiro caso o Horário deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeTime { get; set; }

        /// <summary>
        /// Verdadeiro caso a Área deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeArea { get; set; }

        /// <summary>
        /// Verdadeiro caso o Dispositivo deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeDevice { get; set; }

        /// <summary>
        /// Verdadeiro caso o Departamento deva aparecer no texto do corpo do email
        /// </summary>
        [Column]
        public bool includeDepartment { get; set; }

        /// <summary>
        /// Assinatura do email. Sugestão: colocar nessa forma ==> Enviado pelo iDSecure, User@desktop
        /// </summary>
        [Column(1000)]
        public string signature { get; set; }

        /// <summary>
        /// Rules are identified by their name in logs and lists.
        /// </summary>
        public override string TAG => name;

        /// <summary>
        /// Built in memory for a test email. No send* flag is set, so passing this object to
        /// Validate would throw.
        /// </summary>
        public static EmailRules GetRulesForTestEmail()
        {

            EmailRules result = new EmailRules
            {
                id = 0,
                title = Localization.Translate("EmailTestTitle"), //"Test Title",
                body = Localization.Translate("EmailTestBody"), //"Test Body",
                signature = Localization.Translate("EmailTestSignature"),//"brileDex alterou o texto da configuração do mailing por meio da interface web.",
                includeName = true, //Indica para teste de email que usaremos todos os campos dinâmicos, exceto Entradas e saídas, visto que no teste não há devices nem regras de áreas.
                includeAccessType = true,
                includeArea = true,
                includeDepartment = true,
                includeDevice = true,
                includeTime = true
            };

            return result;
        }

        public void CanDelete(long id, long idOperator)
        {
            return;
        }
        public void LoadComplete(int level = 0)
        {
            return;
        }
        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            return;
        }
        /// <summary>
        /// Checks run in this order, and the first failure throws. sendToResponsable alone does not
        /// satisfy the access-type rule.
        /// </summary>
        public void Validate(DbConnection db = null)
        {
            if (string.IsNullOrEmpty(name))
                throw new DALException("The name field cannot be null.");

            // At least one of these four flags must be set; sendToResponsable does not count.
            if (sendAlarm == false && sendDenied == false && sendAllowed == false && sendNotIdentified == false)
                throw new DALException("At least one access type needs to be selected.");

            if (!CheckMultipleEmails(emailsToSend))
                throw new DALException("Error on the emailAcesso field.");
        }

        private bool CheckMultipleEmails(string emailAcesso)
        {
            if (string.IsNullOrEmpty(emailAcesso))
                return true; // Não irá ter emails multiplos para colocar tratamento

            Regex oneEmailsRegex = new Regex("^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$");

            string[] emails = emailAcesso.Split(',');
            foreach (string email in emails)
            {
                string _email = email.Trim();
                if (!string.IsNullOrEmpty(_email))
                    if (!oneEmailsRegex.IsMatch(_email))
                        return false;
            }
            return true;
        }

    }
}
