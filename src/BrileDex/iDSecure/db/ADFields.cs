/*
 * Stores pairs that link a database column name to an external field name in the adfields table.
 * Two pairs are seeded when the table is created. GetADFields reads every pair, and
 * ListValidADFieldMappingColumns supplies the ImportUsers columns that a pair may target.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace BrileDex.iDSecure.db
{
	[Table]
	public class ADFields : DALobject, IListResult<ADFields>, IDALCheck
	{
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? Id { get; set; }

		[Column]
		public string DBColumn { get; set; }

		[Column]
		public string ADFieldName { get; set; }

		public override string TAG
		{
			get
			{
				return string.Format("{0}: {1}", nameof(ADFields), DBColumn);
			}
		}

		public ADFields[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
		{
			return DAL.Array<ADFields>(where, order, limit, offset, value);
		}

		public static List<ADFields> GetADFields()
		{
			List<ADFields> fields = DAL.List<ADFields>("SELECT * FROM adfields ad");

			return fields;
		}

		public static List<string> ListValidADFieldMappingColumns()
		{
			// Only the column names are needed, so at most one row is fetched: TOP(1) on SQL
			// Server and LIMIT 1 on other providers.
			var dt = DAL.Select("SELECT " + (DAL.IsMsSql ? "TOP(1)" : "") + " * FROM ImportUsers" + (DAL.IsMsSql ? "" : " LIMIT 1"));
			string[] fields = dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToArray();
			// Except is a set operation, so these names are dropped by exact, case-sensitive match
			// and any duplicate column names collapse to one.
			string[] forbidden = new string[] { "id", "dtCreation", "integrated", "dtIntegration", "errDescription", "code", "inativo", "objectGuid" };

			return fields.Except(forbidden).ToList();
		}

		#region IDALCheck interface
		public void UpdateTable(string language, int Versao, DbConnection db = null)
		{
		}

		public void AlterTable(string language, int Versao, DbConnection db = null)
		{
		}

		/// <summary>
		/// Seeds the default pairs: column name maps to displayName, and column email maps to mail.
		/// </summary>
		public void CreateTable(string language, DbConnection db = null)
		{
			DAL.Save<ADFields>(db, new ADFields() { DBColumn = "name", ADFieldName = "displayName" });
			DAL.Save<ADFields>(db, new ADFields() { DBColumn = "email", ADFieldName = "mail" });
		}

		public void CreateIndexes(DbConnection db = null)
		{
		}
		#endregion
	}
}
