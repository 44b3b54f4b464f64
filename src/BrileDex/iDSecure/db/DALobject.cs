/*
 * Base class for records mapped to tables. It keeps the DataRow a record was filled from, and Bind
 * copies that row into each property marked with ColumnAttribute whose name matches a column,
 * converting by the property's type. LoadRow fetches a record's row by table and id.
 */
using System;
using System.Data;
using System.Reflection;
using System.Linq;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
	public abstract class DALobject
	{
		DataRow row;

		public abstract string TAG { get; }

		public DataRow DataRow
		{
			get { return row; }
			protected set { row = value; }
		}

		public void LoadRow(string cTable, long nID)
		{
			DataTable dt = DAL.Select("SELECT * FROM " + cTable + " WHERE id=" + nID);
			// The row is kept only when exactly one match exists; otherwise any row stored earlier
			// stays.
			if (dt.Rows.Count == 1)
				row = dt.Rows[0];
		}

		public static void Bind<T>(T obj, DataRow row)
		{
			Type type = obj.GetType();
			// Objects not derived from DALobject are still bound, but their row is not stored.
			if (type.IsSubclassOf(typeof(DALobject)))
				(obj as DALobject).row = row;

			foreach (PropertyInfo pi in type.GetProperties())
			{
				if (pi.GetCustomAttribute(typeof(ColumnAttribute)) != null && row.Table.Columns.Contains(pi.Name))
				{
					var type2 = pi.PropertyType;
					bool isNullable = false;

					// A Nullable property gets null for DBNull; otherwise the value is converted
					// as the underlying type.
					if (type2.Name.StartsWith("Nullable"))
					{
						Type underlyingType = Nullable.GetUnderlyingType(type2);

						if (underlyingType != null)
						{
							isNullable = true;
							if (row[pi.Name] == DBNull.Value)
							{
								pi.SetValue(obj, null);
								continue;
							}
							type2 = underlyingType;
						}
					}
					// Bool and numeric columns go through the Util converters. Other types are
					// assigned as read, with DBNull becoming null.
					if (type2 == typeof(bool))
						pi.SetValue(obj, Util.GetBool(row[pi.Name]));
					else if (type2 == typeof(ulong))
						pi.SetValue(obj, Util.GetULong(row[pi.Name]));
					else if (type2 == typeof(long))
						pi.SetValue(obj, Util.GetLong(row[pi.Name]));
					else if (type2 == typeof(uint))
						pi.SetValue(obj, Util.GetUInt(row[pi.Name]));
					else if (type2 == typeof(int))
						pi.SetValue(obj, Util.GetInt(row[pi.Name]));
					else if (type2 == typeof(double))
						pi.SetValue(obj, Util.GetDouble(row[pi.Name]));
					else if (type2 == typeof(DateTime))
					{
						object o = row[pi.Name];
						if (o is DateTime)
						{
							DateTime t = (DateTime)o;
							pi.SetValue(obj, t);
						}
						else
						{
							// Text dates are parsed with the invariant culture first, then with
							// the current culture, which throws if it also fails. Blank text gives
							// DateTime.MinValue, or null for a nullable property.
							string str = o?.ToString();
							if (string.IsNullOrWhiteSpace(str))
							{
								pi.SetValue(obj, (!isNullable) ? DateTime.MinValue : default(DateTime?));
							}
							else
							{
								DateTime t;

								if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out t))
								{
									pi.SetValue(obj, t);
								}
								else
								{
									pi.SetValue(obj, (DateTime.Parse(str, System.Globalization.CultureInfo.CurrentCulture)));
								}
							}
						}
					}
					else if (row[pi.Name] == DBNull.Value)
						pi.SetValue(obj, null);
					else
						pi.SetValue(obj, row[pi.Name]);
				}
			}
		}

		protected DALobject()
		{ }
	}
}
