using System;
using BrileDex.Core.DB.ChangeLogs;
using BrileDex.iDSecure;
using BrileDex.iDSecure.Tools;
using System.Diagnostics;
using System.Reflection;

namespace BrileDex.Core.DB.ChangeLogs
{
    public class ChangeFactory
    {
        /// <summary>
        /// Método responsável de gerar a classe de acordo com a tabela passada por parâmetro
        /// </summary>
        /// <param name="table">Tabela de pesquisa</param>
        /// <returns>Retorna a instância da classe selecionada</returns>
        public AbstractChangeLogs GetChangeLogs(string table)
        {
            AbstractChangeLogs result;

            try
            {
                Type type = Assembly.GetExecutingAssembly().GetType(@"BrileDex.Core.DB.ChangeLogs.ChangeLogs" + table);
                result = type == null ? new AbstractChangeLogs() : (AbstractChangeLogs)Activator.CreateInstance(type);

            }
            catch (Exception ex)
            {
                Logger.AddLog(ex, EventLogEntryType.Warning, false);
                BrileDex.Core.Tools.LogFile.Error(ex, "Instância de ChangeLogs inválida");
                throw new Exception("Instância de ChangeLogs inválida!");
            }

            return result;
        }
    }

}
