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
                string currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                result = (AbstractChangeLogs)Activator.CreateInstance(Type.GetType(@"BrileDex.Core.DB.ChangeLogs.ChangeLogs" + table + ", iDS-Core, Version=" + currentVersion + ", Culture=neutral, PublicKeyToken=null"));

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
