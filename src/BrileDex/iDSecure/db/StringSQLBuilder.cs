/*
 * Batches rows into multi-row INSERT statements. The constructor builds the column header once,
 * and AddValues appends one row and runs the statement once size rows are queued. End must be
 * called to send the rest. Values are inserted exactly as given, so callers must pass them already
 * quoted. Total counts the rows sent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace BrileDex.iDSecure.db
{
	public class StringSQLBuilder
	{
		StringBuilder sb;
		int count;
		int block;
		DbConnection cn;
		string cmdInsert;
		public int Total { get; private set; }

		public StringSQLBuilder(string table, string[] fields, int size = 100, DbConnection connection = null)
		{
			cn = connection;
			sb = new StringBuilder();
			sb.Append("INSERT INTO " + table + "(");
			string provider = cn == null ? DAL.CurrentProvider : DAL.GetFactory(cn);
			foreach (string field in fields)
			{
				sb.Append(ColumnAttribute.GetFieldName(field, provider) + ",");
			}
			sb.Remove(sb.Length - 1, 1);
			sb.AppendLine(") VALUES ");
			cmdInsert = sb.ToString();
			sb.Clear();
			count = 0;
			Total = 0;
			block = size;
		}

		public void AddValues(params string[] values)
		{
			sb.Append("(");
			foreach (string value in values)
			{
				sb.Append(value + ",");
			}
			sb.Remove(sb.Length - 1, 1);
			sb.AppendLine("),");
			count++;
			if (count == block)
				Execute();
		}

		private void Execute()
		{
			if (count == 0) return;
			sb.Insert(0, cmdInsert);
			// Removes the trailing comma and line break left by the last row that AddValues added.
			sb.Remove(sb.Length - 1 - Environment.NewLine.Length, 1 + Environment.NewLine.Length);
			if (cn == null)
				DAL.ExecuteNonQuery(sb.ToString());
			else
			{
				using (var cmd = DAL.UseFactory(cn).CreateCommand())
				{
					cmd.CommandText = sb.ToString();
					cmd.Connection = cn;
					cmd.ExecuteNonQuery();
				}
			}
			Total += count;
			count = 0;
			sb.Clear();
		}

		/// <summary>
		/// Example: with size 100, 250 rows are sent as 100 and 100 from AddValues and 50 from End,
		/// leaving Total at 250.
		/// </summary>
		public void End()
		{
			if (count > 0) Execute();
		}
	}
}
