/*
 * Replaces the base must-show list with thirty-five columns, from dtCreation and integrated
 * through dateLimit and blackList. Flag columns such as inativo and blackList get no Yes/No
 * labels.
 */
using System;
using System.Collections.Generic;
using BrileDex.iDSecure.db;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeLogsImportUsers : AbstractChangeLogs
    {
        public ChangeLogsImportUsers()
        {
            specifics.mustShowColumns = new List<String> { "id","dtCreation","groups","integrated","dtIntegration","errDescription","code","name","registration","pis","cpf","rg","phone","email","emailAcesso","inativo","contingency","endereco","bairro","cidade","cep","cargo","admissao","telefone","ramal","pai","mae","nascimento","sexo","estadoCivil","nacionalidade","naturalidade","dateStartLimit","dateLimit","blackList" };
        }
    }
}
