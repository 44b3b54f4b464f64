/*
 * Maps one printer record (name, host, port) to the printers table and carries an attached list of
 * printer rows; LoadComplete fills that list by this id, and SaveComplete may replace the stored
 * row with the list's entries before requesting a printers sync.
 */
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;

namespace BrileDex.iDSecure.Access
{
    [Table(ConstraintMySQL="")]
    public class Printers : DALobject, IDAL
    {
        public PrinterInfo[] printInfo{get;set;}

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public string name { get; set; }

        [Column]
        public string host { get; set; }

        [Column]
        public string port { get; set; }

        /// <summary>
        /// The printer's name serves as its tag.
        /// </summary>
        public override string TAG
        {
            get { return name; }
        }

        public void Validate(System.Data.Common.DbConnection db = null)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
            // Runs only when the list is non-null and none of its entries has this record's id.
            if (this.printInfo != null && !Array.Exists(this.printInfo, p => p.id == this.id)) // a lista carregada (LoadComplete) é esta impressora, já gravada
            {
                DAL.ExecuteNonQuery("DELETE FROM Printers WHERE id=" + this.id.ToString());
                foreach (PrinterInfo item in this.printInfo)
                {
                    // Set logs and swallows its own exceptions, so one failed insert doesn't stop
                    // the remaining entries.
                    Set(idOperator, item.name, item.host, item.port);
                }
            }

            // Runs whether or not the replacement above happened.
            SyncTask.Set("printers");
        }

        public void LoadComplete(int level = 0)
        {
            string Select = "SELECT * ";
            string From = "FROM printers pt ";
            string Where = "WHERE pt.id=" + this.id.ToString();

            // Replaces printInfo with the rows whose id matches this record.
            this.printInfo = DAL.Array<PrinterInfo>(Select + From + Where);
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        internal static void Set(long idOperator, string _name, string _host, string _port)
        {            
            try
            {
                // id stays unset, so the identity column assigns a new one.
                DAL.Save<Printers>(new Printers {name = _name, host = _host, port = _port}, idOperator, false, false);
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Erro ao adicionar device" + _host + " a impressora " + _name);
            }
           
        }
    }
}
