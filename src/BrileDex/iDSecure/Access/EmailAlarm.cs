/*
 * Stores the pairing of an alarm log entry with an email rule as one row of ids. All the schema
 * and lifecycle hooks are empty, so saving runs no validation and no follow-up work. The
 * constructor that takes an AlarmLogs builds a row from a raised alarm.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using System;
using System.Data.Common;

namespace BrileDex.iDSecure.Access
{
    [Table]
    public class EmailAlarm : IDALCheck, IDAL
    {
        /// <summary>
        /// This field carries no Column attribute, unlike id, idAlarm and idEmailRule below.
        /// </summary>
        public EmailRules emailRule;
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
           
        }

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateTable(string Language, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [Column]
        public long idAlarm { get; set; }

        [Column]
        public long idEmailRule { get; set; }

        public EmailAlarm() { }
        /// <summary>
        /// The alarm's id is read through Convert.ToInt64, whatever its declared type. The rule id
        /// is stored as given.
        /// </summary>
        public EmailAlarm(AlarmLogs alarm, long idEmailRule)
        {
            this.idAlarm = Convert.ToInt64(alarm.id);
            this.idEmailRule = idEmailRule;
        }

        public void CanDelete(long id, long idOperator)
        {
        }

        public void LoadComplete(int level = 0)
        {
        }

        public void SaveComplete(bool isPathUpdate, long idOperator)
        {
        }

        public void Validate(DbConnection db = null)
        {
        }
    }
}
