using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data.Common;
using BrileDex.Core.Resources;

namespace BrileDex.Core.DB.ChangeLogs
{
    /// <summary>
    /// Display settings for a table on the realtable screen.
    /// </summary>
    public class TableSpecifics
    {
        //Configurações de colunas a serem sempre exibidas na tela da realtable
        public List<String> mustShowColumns;

        //Configurações de colunas a não serem exibidas na tela da realtable
        public List<String> noShowColumns;

        //Configurações de tradução de valores nas colunas
        public Dictionary<String, Dictionary<String, String>> valueTranslater;

        /// <summary>
        /// All three collections start empty rather than null, so callers can add to or read them
        /// without null checks.
        /// </summary>
        public TableSpecifics()
        {
            mustShowColumns = new List<string>();
            noShowColumns = new List<string>();
            valueTranslater = new Dictionary<string, Dictionary<string, string>>();
        }

    }

   
}
