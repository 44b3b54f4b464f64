/*
 * Maps an alarm log row whose time is stored as a Unix value. Validate derives the readable time2
 * from it, and ConvertDevice turns the row into a device-side Alarm_Logs record that carries only
 * the id.
 */
using BrileDex.iDSecure.Tools;
using BrileDex.iDAccess;
using System;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
	[Table]
	public class AlarmLogs : DALobject, IDAL, IConvertDevice<Alarm_Logs>
	{
		#region DAL fields
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? id { get; set; }

		[Column]
		public long idDevice { get; set; }

		[Column]
		public long idAtDevice { get; set; }

		[Column]
		public int idEvent { get; set; }

		[Column]
		public int idCause { get; set; }

		public AlarmCauseEnum cause
		{
			get
			{
				// This is a plain cast, so an idCause outside AlarmCauseEnum gives an unnamed enum
				// value rather than an error.
				return (AlarmCauseEnum)idCause;
			}
		}

		[Column]
		public long idUser { get; set; }

		[Column]
		public long time { get; set; }

		[Column]
		public DateTime time2 { get; set; }

		#endregion
		public override string TAG
		{
			get
			{
				return this.idCause.ToString() + ":" + this.idUser.ToString() + this.time2.ToString();
			}
		}

		public Alarm_Logs ConvertDevice()
		{
			Alarm_Logs device = new Alarm_Logs();
			// id.Value throws while id is still null, so only rows that have an id can be
			// converted.
			device.id = id.Value;
			return device;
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
			time2 = Util.ConvertFromUnix(time);
		}
	}
}
