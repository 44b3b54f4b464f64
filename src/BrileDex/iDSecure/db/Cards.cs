/*
 * Maps the Cards table, which ties card numbers to either a user or a vehicle, and converts those
 * numbers between stored values, display strings and device values. Display strings and parsing
 * follow the card technology and layout settings, which ConfigNamesValues reads on each call, so
 * changing those settings changes how existing numbers are shown. UpdateAllCardsByConfig rewrites
 * the stored strings of user cards to match the current settings. SetForUser and SetForVehicle
 * replace an owner's whole card set by saving the given cards and deleting the rest.
 * VerifyAndUnbindCard removes a visitor's cards after certain authorized passages, and
 * ConvertDevice builds the iDAccess card record for a device.
 */
using BrileDex.iDAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace BrileDex.iDSecure.db
{
	/// <summary>
	/// One card row; on MySQL a foreign key on idUser deletes a user's cards when the user is
	/// deleted and follows changes to the user's id.
	/// </summary>
	[Table(ConstraintMySQL = "CONSTRAINT `fkCards1` FOREIGN KEY (`idUser`) REFERENCES `users` (`id`) ON DELETE CASCADE ON UPDATE CASCADE")]
	public class Cards : DALobject, IDALCheck, IConvertDevice<BrileDex.iDAccess.Cards>
	{		
		/// <summary>
		/// Divisor that splits a number into area code and remainder; 131077 is 2 * 65536 + 5,
		/// shown as "2,5".
		/// </summary>
		const long mask4bytes = 0x10000;
		public enum CardTechnology { ASK, Mifare };
		/// <summary>
		/// Layouts are compared as raw ints with the CardLayout setting, so one int means a
		/// different layout per technology: 1 is Decimal for ASK but Hexa for Mifare.
		/// </summary>
		public enum CardLayoutASK { AreaCode, Decimal, Hexa };
		public enum CardLayoutMifare { Decimal, Hexa, DecimalLSB, HexaLSB };
		// idType: 2 = cartão de veículo (SetForVehicle)
		public enum Type { ExternalTag = 2 };

		/// <summary>
		/// For schema versions below 66, rebuilds the table: the old table is renamed to
		/// Cards_TEMP, a new one is created from this class's columns, and the rows are copied
		/// back. On SQL Server the rows are read into memory before the rename and re-saved one by
		/// one through DAL.Save. On MySQL and SQLite a single INSERT ... SELECT copies them.
		/// </summary>
		public void AlterTable(string language, int Versao, DbConnection db = null)
		{
			if (Versao < 66)
			{
				List<Cards> l = null;
				// Runs before the copy so every copied row carries a non-null idType.
				DAL.ExecuteNonQuery2(db, "UPDATE Cards SET idType=0 WHERE idType IS NULL");

				if (DAL.IsMySql || DAL.IsSQLite)
					DAL.ExecuteNonQuery2(db, "ALTER TABLE Cards RENAME TO Cards_TEMP");
				else if (DAL.IsMsSql)
				{
					// Read before the rename, while the table is still named Cards.
					l = DAL.List<Cards>();
					DAL.ExecuteNonQuery2(db, "exec sp_rename 'Cards', 'Cards_TEMP'");
				}

				string str = DAL.CreateTable<Cards>();
				DAL.ExecuteNonQuery2(db, str);

				if (DAL.IsMsSql)
				{
					for (int i = 0; i < l.Count; i++)
					{
						DAL.Save<Cards>(new Cards() { id = -l[i].id, idType = l[i].idType, idUser = l[i].idUser, idVehicle = l[i].idVehicle, number = l[i].number, numberStr = l[i].numberStr, type = l[i].type });
					}
				}
				else
					DAL.ExecuteNonQuery2(db, "INSERT INTO Cards (id, idUser, number, type, idVehicle, idType)SELECT id, idUser, number, type, idVehicle, idType FROM Cards_TEMP");

				// A failed drop of the temporary table is ignored, so the upgrade still completes.
				try
				{
					DAL.ExecuteNonQuery2(db, "DROP TABLE Cards_TEMP");
				}
				catch (Exception)
				{

				}
			}
		}

		public void CreateIndexes(DbConnection db = null)
		{
		}

		public void CreateTable(string Language, DbConnection db = null)
		{
		}

		public void UpdateTable(string language, int Versao, DbConnection db = null)
		{
		}

		#region DAL fields
		[Column(IsPrimaryKey = true, IsIdentity = true)]
		public long? id { get; set; }

		[Column]
		public long? idUser { get; set; }

		[Column]
		public long number { get; set; }

		[Column]
		public int? idType { get; set; }

		[Column]
		public int type { get; set; }		
		#endregion

		[Column]
		public string numberStr { get; set; }

		[Column]
		public long? idVehicle { get; set; }
		public override string TAG
		{
			get
			{
				// Card type name and stored number, separated by a space.
				return CardType.ToString() + " " + number.ToString();
			}
			
		}

		public CardTypes CardType
		{
			get { return (CardTypes)type; }
		}

		public Users User
		{
			get {
				return null;
			}
		}

		public long NumberToDevice
		{
			get
			{
				// For Hexadecimal cards the stored 4-byte form is widened with Util.Card4to8Bytes
				// before going to a device; other types are sent as stored.
				return CardType == CardTypes.Hexadecimal ? Util.Card4to8Bytes(number) : number;
			}
		}

		public long NumberByType
		{
			set
			{
				// Reverse of NumberToDevice: Hexadecimal values are narrowed with
				// Util.Card8to4Bytes before storing.
				number = CardType == CardTypes.Hexadecimal ? Util.Card8to4Bytes(value) : value;
			}
		}

		public long NumberAndType
		{
			set
			{
				// type must be set first, because NumberByType reads CardType to pick the
				// conversion.
				this.type = ConfigNamesValues.Get<int>(NameValues.CardTechnology);
				this.NumberByType = value;
			}
		}

		/// <summary>
		/// Reverses the byte order of a hex string by taking two digits at a time from the end; an
		/// odd leading digit is padded with 0. "1234" gives "3412", "ABCDE" gives "DEBC0A", and an
		/// empty string gives an empty string.
		/// </summary>
		public static string InvertBytes(string numberHex)
		{
			string ret = "";

			while (numberHex.Length > 0)
			{
				if (numberHex.Length > 1)
				{
					ret += numberHex.Substring(numberHex.Length - 2);
					numberHex = numberHex.Remove(numberHex.Length - 2, 2);
				}
				else if (numberHex.Length > 0)
				{
					ret += "0" + numberHex;
					numberHex = "";
				}
			}

			return ret;
		}

		/// <summary>
		/// Recomputes numberStr for every user card (idType 1) from its number with the current
		/// layout, one UPDATE per row.
		/// </summary>
		public static void UpdateAllCardsByConfig()
		{
			DbConnection db = null;
			using (var dt = DAL.Select("SELECT id, number FROM cards WHERE idType = 1"))
				foreach (DataRow dr in dt.Rows)
				{
					string numberStr = Cards.GetCardNumberStr(dr["number"]);
					DAL.ExecuteNonQuery2(db, "UPDATE cards SET numberStr = '" + numberStr + "' WHERE idType = 1 AND id = + " + dr["id"]?.ToString());
				}
		}

		public static string DecimalToAreaCode(long number)
		{
			// High part before the comma, low 16 bits after it.
			int left = (int)(number / mask4bytes);
			int right = (int)(number % mask4bytes);
			return left.ToString() + "," + right.ToString();
		}

		public static long AreaCodeToDecimal(string areaCode)
		{
			var strs = areaCode.Split(',');
			// Input without exactly one comma is read as a plain number.
			if (strs.Length == 2)
			{
				long left = Util.GetLong(strs[0]);
				long right = Util.GetLong(strs[1]);
				return left * mask4bytes + right;
			}
			else
				return Util.GetLong(areaCode);
		}

		/// <summary>
		/// Picks the display format from technology and layout. Mifare Decimal reverses the byte
		/// order before showing decimal: 4660 (hex 1234) shows as 13330 (hex 3412), while
		/// DecimalLSB shows the number unchanged. An unmatched layout falls back to decimal under
		/// ASK and to hex under Mifare.
		/// </summary>
		public static string GetCardNumberStr(object number)
		{
			long n = Util.GetLong(number);
			if (ConfigNamesValues.Get<int>(NameValues.CardTechnology) == (int)Cards.CardTechnology.ASK)
			{
				if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.AreaCode)
					return DecimalToAreaCode(n).ToString();
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.Decimal)
					return n.ToString();
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.Hexa)
					return n.ToString("X");
				else
					return n.ToString();
			}
			else
			{
				if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Decimal)
					return long.Parse(Cards.InvertBytes(n.ToString("X")), System.Globalization.NumberStyles.HexNumber).ToString();
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Hexa)
					return Cards.InvertBytes(n.ToString("X"));
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.DecimalLSB)
					return n.ToString();
				else
					return n.ToString("X");
			}
		}

		/// <summary>
		/// Inverse of GetCardNumberStr under the same settings, so a shown value parses back;
		/// Mifare Decimal "13330" gives 4660. A leading comma removes every comma, so ",5" is read
		/// as 5 rather than as an area code. Hex layouts use long.Parse and throw FormatException
		/// on non-hex input.
		/// </summary>
		public static long GetCardNumber(string numberStr)
		{
			if (numberStr.StartsWith(","))
				numberStr = numberStr.Replace(",", "");
			if (ConfigNamesValues.Get<int>(NameValues.CardTechnology) == (int)Cards.CardTechnology.ASK)
			{
				if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.AreaCode)
					return Cards.AreaCodeToDecimal(numberStr);
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.Decimal)
					return Util.GetLong(numberStr);
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutASK.Hexa)
					return long.Parse(numberStr, System.Globalization.NumberStyles.HexNumber);
				else
					return Util.GetLong(numberStr);
			}
			else
			{
				if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Decimal)
					return long.Parse(Cards.InvertBytes(Util.GetLong(numberStr).ToString("X")), System.Globalization.NumberStyles.HexNumber);
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Hexa)
					return long.Parse(Cards.InvertBytes(numberStr), System.Globalization.NumberStyles.HexNumber);
				else if (ConfigNamesValues.Get<int>(NameValues.CardLayout) == (int)Cards.CardLayoutMifare.DecimalLSB)
					return Util.GetLong(numberStr);
				else
					return long.Parse(numberStr, System.Globalization.NumberStyles.HexNumber);
			}
		}

		/// <summary>
		/// Same as GetCardNumber, but technology and layout come from the given DataTable through
		/// Get2 instead of the current configuration.
		/// </summary>
		public static long GetCardNumber2(System.Data.DataTable dt_config_name_values, string numberStr)
		{
			if (numberStr.StartsWith(","))
				numberStr = numberStr.Replace(",", "");
			if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardTechnology) == (int)Cards.CardTechnology.ASK)
			{
				if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutASK.AreaCode)
					return Cards.AreaCodeToDecimal(numberStr);
				else if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutASK.Decimal)
					return Util.GetLong(numberStr);
				else if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutASK.Hexa)
					return long.Parse(numberStr, System.Globalization.NumberStyles.HexNumber);
				else
					return Util.GetLong(numberStr);
			}
			else
			{
				if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Decimal)
					return long.Parse(Cards.InvertBytes(Util.GetLong(numberStr).ToString("X")), System.Globalization.NumberStyles.HexNumber);
				else if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutMifare.Hexa)
					return long.Parse(Cards.InvertBytes(numberStr), System.Globalization.NumberStyles.HexNumber);
				else if (ConfigNamesValues.Get2<int>(dt_config_name_values, NameValues.CardLayout) == (int)Cards.CardLayoutMifare.DecimalLSB)
					return Util.GetLong(numberStr);
				else
					return long.Parse(numberStr, System.Globalization.NumberStyles.HexNumber);
			}
		}

		public static long GetNumberByConfig(object number)
		{
			long l = Util.GetLong(number);
			// Under ASK a device value is narrowed with Card8to4Bytes for storage; Mifare values
			// pass through. GetNumberToDevice below undoes this.
			if (ConfigNamesValues.Get<int>(NameValues.CardTechnology) == (int)Cards.CardTechnology.ASK)
				return Util.Card8to4Bytes(l);
			else
				return l;
		}

		public static long GetNumberToDevice(object number)
		{
			long l = Util.GetLong(number);
			if (ConfigNamesValues.Get<int>(NameValues.CardTechnology) == (int)Cards.CardTechnology.ASK)
				return Util.Card4to8Bytes(l);
			else
				return l;
		}

		/// <summary>
		/// Builds unsaved cards holding only a number; id, owner and type keep their defaults.
		/// </summary>
		public static Cards[] From(params long[] numbers)
		{
			var list = new List<Cards>();
			for (int i = 0; i < numbers.Length; i++)
			{
				list.Add(new Cards() { number = numbers[i] });
			}
			return list.ToArray();
		}

		/// <summary>
		/// Makes the given cards the user's complete set; a null user id does nothing. A card that
		/// is unsaved or has idUser 0 is bound to the user. A saved card of another user gets id 0
		/// and is rebound. Empty numberStr is filled from the current layout, idType becomes 1 and
		/// any vehicle link is cleared.
		/// </summary>
		public static void SetForUser(long? _idUser, long idOperator, Cards[] values)
		{
			if (_idUser == null)
				return;
			string str = "";

			if (values != null)
			{
				for (int i = 0; i < values.Length; i++)
				{
					if (values[i].id == null || values[i].idUser == 0)
						values[i].idUser = _idUser.Value;
					else if (values[i].idUser != _idUser)
					{
						values[i].id = 0;
						values[i].idUser = _idUser.Value;
					}

					values[i].numberStr = (string.IsNullOrEmpty(values[i].numberStr) ? GetCardNumberStr(values[i].number).ToString() : values[i].numberStr);
					values[i].idType = 1;
					values[i].idVehicle = null;

					if (DAL.Save<Cards>(values[i], idOperator, true) > 0)
						str += values[i].id + ",";
				}
			}
			// Cards whose save returned above 0 are kept; ids 5 and 9 give " AND NOT id IN(5,9)".
			// If values is null or nothing saved, all the user's cards are deleted.
			if (str.Length > 0)
				str = " AND NOT id IN(" + str.Substring(0, str.Length - 1) + ")";
			DAL.ExecuteNonQuery("DELETE FROM Cards WHERE idUser=" + _idUser + str);
		}

		/// <summary>
		/// Vehicle counterpart of SetForUser: numberStr defaults to the number's plain text via
		/// Util.GetString rather than the layout, idType is ExternalTag and the user link is
		/// cleared. Cards of the vehicle not saved here are deleted.
		/// </summary>
		public static void SetForVehicle(long? _idVehicle, long idOperator, Cards[] values)
		{
			if (_idVehicle == null)
				return;
			string str = "";

			if (values != null)
			{
				for (int i = 0; i < values.Length; i++)
				{
					if (values[i].id == null || values[i].idVehicle == 0)
						values[i].idVehicle = _idVehicle.Value;
					else if (values[i].idVehicle != _idVehicle)
					{
						values[i].id = 0;
						values[i].idVehicle = _idVehicle.Value;
					}

					values[i].numberStr = (string.IsNullOrEmpty(values[i].numberStr) ? Util.GetString(values[i].number):values[i].numberStr);
					values[i].idType = (int)Type.ExternalTag;
					values[i].idUser = null;

					if (DAL.Save<Cards>(values[i], idOperator, true) > 0)
						str += values[i].id + ",";
				}
			}
			if (str.Length > 0)
				str = " AND NOT id IN(" + str.Substring(0, str.Length - 1) + ")";
			DAL.ExecuteNonQuery("DELETE FROM Cards WHERE idVehicle=" + _idVehicle + str);
		}

		public static Cards[] GetVehicle(long? _idVehicle)
		{
			// A null id gives null rather than an empty array; GetUser below does the same.
			if (_idVehicle == null)
				return null;
			return DAL.Array<Cards>("idVehicle=" + _idVehicle);
		}

		public static Cards[] GetUser(long? _idUser)
		{
			if (_idUser == null)
				return null;
			return DAL.Array<Cards>("idUser=" + _idUser);
		}
				
		/// <summary>
		/// After an authorized access event, deletes all of a visitor's cards with type other than
		/// 2 in two cases: the reader is marked urn, or the area is external and the reader allows
		/// visitors and unbinding on the main reader. Returns true only if rows were deleted.
		/// </summary>
		public static bool VerifyAndUnbindCard(Logs log)
		{
			var externArea = Util.GetBool(DAL.ExecuteScalar("SELECT externa FROM areas WHERE id = " + log.idArea));
			var visitor = Util.GetInt(DAL.ExecuteScalar("SELECT idType FROM users WHERE id = " + log.idUser), 0) == (int)UserTypeID.Visitante;
			var hasCards = DAL.Count<Cards>("type <> 2 AND idUser = " + log.idUser) > 0;
			bool urn, unbindCardMainReader;


			var device = DAL.Load<Devices>(log.idDevice);
			// Turnstile settings come from the device's first reader entry, and urn applies only
			// to reader 2. Other devices read urn from the devicerelays row of the logged reader
			// and the unbind flags from relays leading to the logged area.
			if (Device.IsCatraca(device.Modelo))
			{
				urn = log.reader == 2 && device.readers[0].urn;
				unbindCardMainReader = device.readers[0].allowVisitorMainReader && device.readers[0].unbindCardMainReader;
			}
			else
			{
				urn = Util.GetBool(DAL.ExecuteScalar("SELECT urn FROM devicerelays WHERE idDevice = " + log.idDevice + " AND reader = " + log.reader));
				unbindCardMainReader = DAL.Count<DeviceRelays>("idDevice = " + device.id + " AND idAreaTo = " + log.idArea + " AND allowVisitorMainReader = 1 AND unbindCardMainReader = 1") > 0;
			}

			if (hasCards && log.@event == (int)DeviceLogs.Events.accessAuthorized && visitor &&
				(urn || (externArea && unbindCardMainReader)))
			{
				return DAL.ExecuteNonQuery("DELETE FROM Cards WHERE type <> 2 AND idUser = " + log.idUser) > 0;
			}
			return false;
		}

		/// <summary>
		/// Maps the local user id through convertIdsDict to the id used on the device; an id
		/// missing from the dictionary throws KeyNotFoundException, and a null idUser sends 0. id
		/// must be set, since id.Value throws on null.
		/// </summary>
		public BrileDex.iDAccess.Cards ConvertDevice(Dictionary<long, long> convertIdsDict)
		{
			BrileDex.iDAccess.Cards device = new BrileDex.iDAccess.Cards();
			device.id = id.Value;
			device.user_id = idUser != null ? Convert.ToInt64(convertIdsDict[Util.GetLong(idUser)]) : 0;
			device.value = NumberToDevice;
			return device;
		}

		/// <summary>
		/// Same record, but the local user id is sent unchanged.
		/// </summary>
		public BrileDex.iDAccess.Cards ConvertDevice()
		{
			BrileDex.iDAccess.Cards device = new BrileDex.iDAccess.Cards();
			device.id = id.Value;
			device.user_id = idUser ?? 0;
			device.value = NumberToDevice;
			return device;
		}
	}
}
