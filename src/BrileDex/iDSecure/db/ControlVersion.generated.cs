/*
 * Maps a table row holding a version number, timestamp, software, IP and info text, and implements
 * the IDALCheck schema hooks. Only CreateTable does work, writing one starting row through
 * DAL.Save; the update, alter and index hooks leave the table unchanged.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SQLite;
using System.ServiceModel;
using System.Windows;

namespace BrileDex.iDSecure.db {
	[Table]
	public class ControlVersion : IDALCheck {

		#region DataModels

		public void UpdateTable(string language, int Versao, DbConnection db = null) {
		}

		public void AlterTable(string language, int Versao, DbConnection db = null) {
		}

		public void CreateTable(string language, DbConnection db = null) {
			// Seeds the new table with a first row at version 174, stamped with local current
			// time; id, Software and IP are left unset.
			DAL.Save<ControlVersion>(db, new ControlVersion() { Versao = 174, Data = DateTime.Now, Info = "original" });
		}

		public void CreateIndexes(DbConnection db = null) {
		}

		#endregion

		/// <summary>
		/// A long, identity, auto increment column.
		/// </summary>
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? id {
			get;
			set;
		}

		[Column]
		public int Versao {
			get;
			set;
		}

		[Column]
		public DateTime Data {
			get;
			set;
		}

		[Column]
		public String Software {
			get;
			set;
		}

		[Column]
		public String IP {
			get;
			set;
		}

		[Column(1000)]
		public String Info {
			get;
			set;
		}

	}
}
