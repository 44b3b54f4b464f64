// Stand-in for MySqlBackup.NET (MySql.Data flavour, not served): exports a MySQL database to an SQL script through plain MySqlCommand queries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MySql.Data.Types;

namespace MySql.Data.MySqlClient
{
	public class MySqlBackup : IDisposable
	{
		private const string NL = "\r\n";
		/// <summary>
		/// Each INSERT here holds at most RowsPerInsert rows. MySqlBackup.NET instead splits its
		/// INSERT statements by a maximum statement length.
		/// </summary>
		private const int RowsPerInsert = 100;

		private readonly MySqlCommand command;

		public MySqlBackup(MySqlCommand cmd)
		{
			command = cmd ?? throw new ArgumentNullException(nameof(cmd));
		}

		/// <summary>Writes DROP/CREATE TABLE and INSERT statements of every base table of the connection's database.</summary>
		public void ExportToFile(string filePath)
		{
			if (command.Connection == null)
				throw new InvalidOperationException("MySqlCommand.Connection não definida");

			using (var w = new StreamWriter(filePath, false, new UTF8Encoding(false)))
			{
				w.NewLine = NL;
				w.WriteLine("-- Backup do banco `" + command.Connection.Database + "`");
				w.WriteLine("-- Gerado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
				w.WriteLine("-- Servidor " + command.Connection.ServerVersion);
				w.WriteLine();
				w.WriteLine("/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;");
				w.WriteLine("/*!40101 SET NAMES utf8mb4 */;");
				w.WriteLine("/*!40014 SET @OLD_FOREIGN_KEY_CHECKS=@@FOREIGN_KEY_CHECKS, FOREIGN_KEY_CHECKS=0 */;");
				w.WriteLine("/*!40101 SET @OLD_SQL_MODE=@@SQL_MODE, SQL_MODE='NO_AUTO_VALUE_ON_ZERO' */;");
				w.WriteLine();

				var tables = new List<string>();
				// This stub exports only base tables. MySqlBackup.NET by default also exports
				// views, stored routines, triggers and events.
				command.CommandText = "SHOW FULL TABLES WHERE Table_type = 'BASE TABLE'";
				using (var r = command.ExecuteReader())
					while (r.Read())
						tables.Add(r.GetString(0));

				foreach (var table in tables)
				{
					string name = "`" + table.Replace("`", "``") + "`";
					command.CommandText = "SHOW CREATE TABLE " + name;
					string create;
					using (var r = command.ExecuteReader())
					{
						r.Read();
						create = r.GetString(1);
					}
					w.WriteLine("--");
					w.WriteLine("-- Tabela " + name);
					w.WriteLine("--");
					w.WriteLine("DROP TABLE IF EXISTS " + name + ";");
					w.WriteLine(create.Replace("\r\n", "\n").Replace("\n", NL) + ";");
					w.WriteLine();
					ExportRows(w, name);
					w.WriteLine();
				}

				w.WriteLine("/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;");
				w.WriteLine("/*!40014 SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS */;");
				w.WriteLine("/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;");
			}
		}

		private void ExportRows(StreamWriter w, string table)
		{
			command.CommandText = "SELECT * FROM " + table;
			using (var r = command.ExecuteReader())
			{
				var cols = new string[r.FieldCount];
				for (int i = 0; i < cols.Length; i++)
					cols[i] = "`" + r.GetName(i).Replace("`", "``") + "`";
				string head = "INSERT INTO " + table + "(" + string.Join(",", cols) + ") VALUES";
				int n = 0;
				var values = new object[cols.Length];
				while (r.Read())
				{
					r.GetValues(values);
					w.Write(n == 0 ? head + NL : "," + NL);
					w.Write("(");
					for (int i = 0; i < values.Length; i++)
					{
						if (i > 0) w.Write(",");
						w.Write(Literal(values[i]));
					}
					w.Write(")");
					if (++n == RowsPerInsert)
					{
						w.WriteLine(";");
						n = 0;
					}
				}
				if (n > 0)
					w.WriteLine(";");
			}
		}

		private static string Literal(object v)
		{
			switch (v)
			{
				case null:
				case DBNull _:
					return "NULL";
				case bool b:
					return b ? "1" : "0";
				case byte[] bytes:
					if (bytes.Length == 0) return "''";
					var hex = new StringBuilder("0x", 2 + bytes.Length * 2);
					foreach (var x in bytes) hex.Append(x.ToString("X2"));
					return hex.ToString();
				case DateTime d:
					return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
				case MySqlDateTime md:
					return md.IsValidDateTime ? "'" + md.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'" : "'0000-00-00 00:00:00'";
				case TimeSpan t:
					return "'" + (t < TimeSpan.Zero ? "-" : "") + ((long)Math.Abs(t.TotalHours)).ToString(CultureInfo.InvariantCulture) + t.ToString(@"\:mm\:ss\.ffffff", CultureInfo.InvariantCulture) + "'";
				case float f:
					return f.ToString("R", CultureInfo.InvariantCulture);
				case double db:
					return db.ToString("R", CultureInfo.InvariantCulture);
				case decimal m:
					return m.ToString(CultureInfo.InvariantCulture);
				case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _: case ulong _:
					return Convert.ToString(v, CultureInfo.InvariantCulture);
				default:
					return "'" + Escape(Convert.ToString(v, CultureInfo.InvariantCulture)) + "'";
			}
		}

		private static string Escape(string s)
		{
			var sb = new StringBuilder(s.Length + 8);
			foreach (var c in s)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '\'': sb.Append("\\'"); break;
					case '"': sb.Append("\\\""); break;
					case '\0': sb.Append("\\0"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\x1a': sb.Append("\\Z"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		public void Dispose()
		{
		}
	}
}
