/*
 * Holds the ImportUsers table, a staging area where each row is a person's data to import. The
 * integrated, dtIntegration and errDescription columns record the outcome of each import.
 * UpdateTable calls AlterTable, so both entry points apply the same version check. Below version
 * 120, MySQL and SQLite rebuild the table from the class's columns and copy the data across, while
 * SQL Server widens errDescription in place. FotoImage and FotoImageDoc decode the Base64 foto and
 * fotoDoc fields into Bitmaps.
 */
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BrileDex.iDSecure.Access
{
    /// <summary>
    /// Implements IDALCheck only; it neither derives from DALobject nor implements IDAL.
    /// </summary>
    [Table]
    public class ImportUsers : IDALCheck
    {
        /// <summary>
        /// These two image fields carry no Column attribute and hold Base64 text.
        /// </summary>
        public string foto;
        public string fotoDoc;

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 120)
            {
                if (DAL.IsMySql || DAL.IsSQLite)
                {
                    // The rename keeps the old rows while the new table takes the ImportUsers
                    // name.
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE ImportUsers RENAME TO ImportUsers_TEMP");
                }
                else if (DAL.IsMsSql)
                {
                    DAL.ExecuteNonQuery2(db, "ALTER TABLE ImportUsers ALTER COLUMN errDescription varchar(800)");
                }

                // SQL Server keeps its existing table and skips this rebuild.
                if (!DAL.IsMsSql)
                {
                    // The new table's definition comes from this class through
                    // DAL.CreateTable<ImportUsers>.
                    string sqlTableUser = DAL.CreateTable<ImportUsers>(null);
                    DAL.ExecuteNonQuery2(db, sqlTableUser);
                    // Copies the listed columns by name. Columns not in the list, such as
                    // objectGuid, get whatever the new table gives them by default.
                    DAL.ExecuteNonQuery2(db, "INSERT INTO ImportUsers (id,dtCreation,groups,integrated,dtIntegration,errDescription,code,name,registration,pis,cpf,rg,phone,email,emailAcesso,inativo," +
                        "contingency,endereco,bairro,cidade,cep,cargo,admissao,telefone,ramal,pai,mae,nascimento,sexo,estadoCivil,nacionalidade,naturalidade,dateStartLimit,dateLimit,blackList)SELECT " +
                        "id,dtCreation,groups,integrated,dtIntegration,errDescription,code,name,registration,pis,cpf,rg,phone,email,emailAcesso,inativo,contingency,endereco,bairro,cidade,cep," +
                        "cargo,admissao,telefone,ramal,pai,mae,nascimento,sexo,estadoCivil,nacionalidade,naturalidade,dateStartLimit,dateLimit,blackList FROM ImportUsers_TEMP");
                    try
                    {
                        // If the drop fails, the error is written to both logs and swallowed, so
                        // the migration goes on and the temp table remains.
                        DAL.ExecuteNonQuery2(db, "DROP TABLE ImportUsers_TEMP");
                    }
                    catch (Exception ex)
                    {
                        Logger.AddLog("Erro ao deletar tabela ImportUsers_TEMP: " + ex.Message);
                        BrileDex.Core.Tools.LogFile.Error(ex, "Erro ao deletar tabela ImportUsers_TEMP: ");
                    }
                }
            }       
        }

        public void CreateTable(string language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
            // Adds an index on the integrated column of importUsers.
            DAL.AddIndex("importUsers", "integrated", false, db);
        }

        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            AlterTable(language, Versao, db);
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public System.DateTime? dtCreation { get; set; } = null;

        [Column(100)]
        public string groups { get; set; }

        [Column]
        public int? integrated { get; set; }

        [Column]
        public DateTime? dtIntegration { get; set; } = null;

        /// <summary>
        /// The width of 800 matches the SQL Server ALTER in AlterTable.
        /// </summary>
        [Column(800)]
        public string errDescription { get; set; }

        [Column(100)]
        public string code { get; set; }

        [Column(100)]
        public string name { get; set; }

        [Column]
        public string registration { get; set; }

        [Column]
        public long? pis { get; set; }

        [Column]
        public string cpf { get; set; }

        [Column]
        public string rg { get; set; }

        [Column]
        public string phone { get; set; }

        [Column(100)]
        public string email { get; set; }

        [Column(2000)]
        public string emailAcesso { get; set; }

        [Column]
        public bool inativo { get; set; }

        [Column]
        public bool contingency { get; set; }

        [Column]
        public string endereco { get; set; }

        [Column]
        public string bairro { get; set; }

        [Column]
        public string cidade { get; set; }

        [Column]
        public string cep { get; set; }

        [Column]
        public string cargo { get; set; }

        [Column]
        public DateTime? admissao { get; set; }

        [Column]
        public string telefone { get; set; }

        [Column]
        public string ramal { get; set; }

        [Column]
        public string pai { get; set; }

        [Column]
        public string mae { get; set; }

        [Column]
        public DateTime? nascimento { get; set; }

        [Column]
        public string sexo { get; set; }

        [Column]
        public string estadoCivil { get; set; }

        [Column]
        public string nacionalidade { get; set; }

        [Column]
        public string naturalidade { get; set; }

        [Column]
        public DateTime? dateStartLimit { get; set; }

        [Column]
        public DateTime? dateLimit { get; set; }

        [Column]
        public bool blackList { get; set; }

        [Column]
        public string objectGuid { get; set; }

        /// <summary>
        /// Decodes foto the same way as Floorplans.FotoImage. The caller disposes the result, and
        /// invalid Base64 throws FormatException.
        /// </summary>
        public Bitmap FotoImage
        {
            get
            {
                if (foto == null)
                    return null;
                byte[] buffer = Convert.FromBase64String(foto);
                Bitmap ret1 = null, ret2 = null;
                using (Stream stream = new MemoryStream(buffer))
                {
                    ret1 = new Bitmap(stream);
                    ret2 = new Bitmap(ret1); //Precisa ser carregada assim para evitar erros no dispose.
                }
                ret1.Dispose();
                return ret2;
            }
        }

        /// <summary>
        /// Applies the same decoding to fotoDoc; returns null when fotoDoc is null.
        /// </summary>
        public Bitmap FotoImageDoc
        {
            get
            {
                if (fotoDoc == null)
                    return null;
                byte[] buffer = Convert.FromBase64String(fotoDoc);
                Bitmap ret1 = null, ret2 = null;
                using (Stream stream = new MemoryStream(buffer))
                {
                    ret1 = new Bitmap(stream);
                    ret2 = new Bitmap(ret1); //Precisa ser carregada assim para evitar erros no dispose.
                }
                ret1.Dispose();
                return ret2;
            }
        }

        public override string ToString()
        {
            // Returns name as is, which may be null.
            return name;
        }
    }
}
