/*
 * Holds the identification modes offered for devices, with names stored in the installation's
 * language. CreateTable seeds four modes, and UpdateTable rebuilds the same four for databases
 * older than version 54; both go through Inserir.
 */
using BrileDex.iDSecure.Tools;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [TableAttribute()]
    public class IdentificationModes : IDALCheck
    {
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            // The whole table is replaced rather than patched. Every device is then pointed at
            // mode 1, so no device keeps a mode id from before the rebuild.
            if (Versao < 54)
            {
                DAL.ExecuteNonQuery2(db, @"DELETE FROM IdentificationModes");
                Inserir(-1, 10, "Verificação 1:N - Cartão ou Código-Senha ou Digital", "Verification 1:N - Card or Code-Password or Digital", "Verificación 1:N - Tarjeta o Codigo-Contraseña o Digital", language, db);
                Inserir(-2, 10, "Verificação 1:1 - Cartão e Digital", "Verification 1:1 - Card and Digital", "Verificación 1:1 - Tarjeta y Digital", language, db);
                Inserir(-3, 10, "Verificação 1:1 - Código-Senha e Digital", "Verification 1:1 - Code-Password and Digital", "Verificación 1:1 - Codigo-Contraseña y Digital", language, db);
                Inserir(-4, 10, "Verificação 1:1 - Cartão e Senha", "Verification 1:1 - Card and Password", "Verificación 1:1 - Tarjeta y Contraseña", language, db);
                DAL.ExecuteNonQuery2(db, @"UPDATE Devices SET idIdentificationMode = 1");
            }
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        /// <summary>
        /// Picks the Spanish name for es-ES, the English name for en-US and the Portuguese name for
        /// any other language, including null. The ids passed in are negative, as in
        /// ConfigNamesValues.Set.
        /// </summary>
        private void Inserir(long id2, int priorityMode2, string namePtBr, string nameEnUs, string nameEsEs, string language, DbConnection db = null)
        {
            string name = namePtBr;
            if (language == "es-ES")
                name = nameEsEs;
            else if (language == "en-US")
                name = nameEnUs;
            // Every seeded mode uses operator 0, the same as the ConfigNamesValues seeding.
            DAL.Save(db, new IdentificationModes { name = name, id = id2, priorityMode = priorityMode2 }, 0, false, true);
        }

        public void CreateTable(string language, DbConnection db = null)
        {
            Inserir(-1, 10, "Verificação 1:N - Cartão ou Código-Senha ou Digital", "Verification 1:N - Card or Code-Password or Digital", "Verificación 1:N - Tarjeta o Codigo-Contraseña o Digital", language, db);
            Inserir(-2, 10, "Verificação 1:1 - Cartão e Digital", "Verification 1:1 - Card and Digital", "Verificación 1:1 - Tarjeta y Digital", language, db);
            Inserir(-3, 10, "Verificação 1:1 - Código-Senha e Digital", "Verification 1:1 - Code-Password and Digital", "Verificación 1:1 - Codigo-Contraseña y Digital", language, db);
            Inserir(-4, 10, "Verificação 1:1 - Cartão e Senha", "Verification 1:1 - Card and Password", "Verificación 1:1 - Tarjeta y Contraseña", language, db);
        }
        public void CreateIndexes(DbConnection db = null) { }

        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute(200)]
        public string name { get; set; }

        [ColumnAttribute]
        public int priorityMode { get; set; }
    }
}
