/*
 * Lenient converters for values from database rows, web input and devices. Null and DBNull give
 * the default, strings are trimmed and parsed with the invariant culture, other types go through
 * Convert, and failures return the default instead of throwing. The rest handles version
 * comparison, Unix-second times, the two card-number layouts, the mapping between device serials
 * and numeric ids, and log identifier decoding.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace BrileDex
{
    /// <summary>
    /// Conversões usadas em todo o sistema (valores vindos do banco, da web e dos equipamentos)
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Unspecified kind: device times are seconds from 1970 with no time zone, so
        /// ConvertFromUnix and ConvertToUnixTimestamp apply no UTC shift.
        /// </summary>
        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        /// <summary>
        /// Valor nulo ou DBNull
        /// </summary>
        static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }

        public static long GetLong(object value, long nDefault = 0)
        {
            if (IsNull(value))
                return nDefault;
            try
            {
                if (value is string)
                {
                    string str = ((string)value).Trim();
                    long nRet;
                    // Integers are parsed first. Decimals fall back to double and are truncated
                    // toward zero, so "12.9" gives 12 and "-3.7" gives -3. Anything else gives the
                    // default.
                    if (long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out nRet))
                        return nRet;
                    double dRet;
                    if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out dRet))
                        return (long)dRet;
                    return nDefault;
                }
                // Non-strings go through Convert, which rounds to nearest, so 12.9 as a double
                // gives 13 here but 12 as a string. Values that cannot convert or that overflow
                // return the default.
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return nDefault;
            }
        }

        public static int GetInt(object value, int nDefault = 0)
        {
            long nRet = GetLong(value, nDefault);
            // Values outside the int range give the default, not a truncated number; for example,
            // 3000000000 returns nDefault.
            if (nRet > int.MaxValue || nRet < int.MinValue)
                return nDefault;
            return (int)nRet;
        }

        public static uint GetUInt(object value)
        {
            long nRet = GetLong(value, 0);
            // Negative or too-large values give 0, not a wrapped number.
            if (nRet > uint.MaxValue || nRet < 0)
                return 0;
            return (uint)nRet;
        }

        public static ulong GetULong(object value)
        {
            if (IsNull(value))
                return 0;
            try
            {
                if (value is string)
                {
                    ulong nRet;
                    // Strings are parsed as plain unsigned integers only, so "1.5" and "-1" both
                    // give 0.
                    return ulong.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out nRet) ? nRet : 0;
                }
                return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static double GetDouble(object value, double nDefault = 0)
        {
            if (IsNull(value))
                return nDefault;
            try
            {
                if (value is string)
                {
                    string str = ((string)value).Trim();
                    double dRet;
                    // The invariant culture is tried before the current one, so "1.5" always reads
                    // as 1.5, and "1,5" does too under a comma-decimal culture.
                    if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out dRet) ||
                        double.TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out dRet))
                        return dRet;
                    return nDefault;
                }
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return nDefault;
            }
        }

        public static string GetString(object value, string cDefault = "")
        {
            if (IsNull(value))
                return cDefault;
            return value.ToString();
        }

        public static bool GetBool(object value)
        {
            if (IsNull(value))
                return false;
            if (value is bool)
                return (bool)value;
            if (value is string)
            {
                string str = ((string)value).Trim();
                bool lRet;
                if (bool.TryParse(str, out lRet))
                    return lRet;
                // Text other than true or false is read as a number: "1" or "2.5" give true, while
                // "0", "0.4" or unreadable text give false.
                return GetLong(str, 0) != 0;
            }
            return GetLong(value, 0) != 0;
        }

        public static DateTime GetDate(object value)
        {
            return GetDate(value, DateTime.MinValue);
        }

        public static DateTime GetDate(object value, DateTime dtDefault)
        {
            if (IsNull(value))
                return dtDefault;
            if (value is DateTime)
                return (DateTime)value;
            try
            {
                if (value is string)
                {
                    DateTime dt;
                    string str = ((string)value).Trim();
                    // The current culture is tried first, so text such as 03/04 follows the local
                    // day/month order. The invariant culture is only the fallback.
                    if (DateTime.TryParse(str, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) ||
                        DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        return dt;
                    return dtDefault;
                }
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return dtDefault;
            }
        }

        /// <summary>
        /// Imagem em base64 no formato informado
        /// </summary>
        public static string ToBase64String(Bitmap bitmap, ImageFormat format)
        {
            if (bitmap == null)
                return null;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, format);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Lê todo o conteúdo do stream
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Indica se a versão <paramref name="cVersion"/> é igual ou posterior à versão mínima <paramref name="cMinVersion"/>
        /// </summary>
        public static bool VersionValid(string cMinVersion, string cVersion)
        {
            // An empty version never passes; an empty minimum always passes.
            if (string.IsNullOrEmpty(cVersion))
                return false;
            if (string.IsNullOrEmpty(cMinVersion))
                return true;

            // Parts are compared as numbers from left to right, and missing or non-numeric parts
            // count as 0. Minimum 1.10 against version 1.9 gives false (9 < 10), while minimum 2
            // against 2.0 gives true.
            string[] min = cMinVersion.Trim().Split('.');
            string[] ver = cVersion.Trim().Split('.');
            for (int i = 0; i < Math.Max(min.Length, ver.Length); i++)
            {
                long nMin = i < min.Length ? GetLong(min[i], 0) : 0;
                long nVer = i < ver.Length ? GetLong(ver[i], 0) : 0;
                if (nVer != nMin)
                    return nVer > nMin;
            }
            return true;
        }

        /// <summary>
        /// Horário do equipamento (segundos desde 1970, sem fuso) para DateTime
        /// </summary>
        public static DateTime ConvertFromUnix(long time)
        {
            return epoch.AddSeconds(time);
        }

        /// <summary>
        /// Unix timestamp (UTC) para o horário local
        /// </summary>
        public static DateTime ConvertFromUnixLocal(long time)
        {
            // Unlike ConvertFromUnix, this treats the seconds as UTC and shifts them to the
            // machine's local zone.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(time).ToLocalTime();
        }

        /// <summary>
        /// DateTime para segundos desde 1970 (mesma base usada pelos equipamentos)
        /// </summary>
        public static long ConvertToUnixTimestamp(DateTime date)
        {
            // The cast drops fractions of a second.
            return (long)(date - epoch).TotalSeconds;
        }

        #region Cartões
        // Formato de 4 bytes (banco): área * 0x10000 + código
        // Formato de 8 bytes (equipamento): área * 0x100000000 + código
        const long mask4bytes = 0x10000;
        const long mask8bytes = 0x100000000;

        /// <summary>
        /// Example: 0x12345 has area 1 and code 0x2345, which gives 0x100002345.
        /// </summary>
        public static long Card4to8Bytes(long number)
        {
            return (number / mask4bytes) * mask8bytes + (number % mask4bytes);
        }

        public static long Card8to4Bytes(long number)
        {
            // Reverse of Card4to8Bytes: 0x100002345 gives 0x12345. Only the low 16 bits of the
            // code survive, so a code above 0xFFFF is cut.
            return (number / mask8bytes) * mask4bytes + (number % mask8bytes) % mask4bytes;
        }
        #endregion

        #region Equipamentos
        // Serial numérico: o device_id é o próprio número (até 268435456)
        // Serial "PPPPPx/NNNN": device_id = (prefixo base36 + 1) << 36 | (dígitos de N) << 32 | N
        // (o 6º caractere do prefixo não é representado, ver Devices.LoadByDeviceID)
        const string base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static long DeviceIDbySerial(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return 0;
            serial = serial.Trim();
            long id;
            // An all-digit serial is its own id; NumberStyles.None rejects signs and inner spaces.
            if (long.TryParse(serial, NumberStyles.None, CultureInfo.InvariantCulture, out id))
                return id;

            int pos = serial.IndexOf('/');
            uint number;
            string end = pos < 0 ? "" : serial.Substring(pos + 1);
            // Requires at least five characters before the slash, and 1 to 10 digits after it that
            // fit in a uint.
            if (pos < 5 || end.Length == 0 || end.Length > 10 || !uint.TryParse(end, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                return 0;

            long prefix = 0;
            // Only the first five characters are read, as base-36 digits; any characters between
            // them and the slash are ignored.
            for (int i = 0; i < 5; i++)
            {
                int n = base36.IndexOf(char.ToUpperInvariant(serial[i]));
                if (n < 0)
                    return 0;
                prefix = prefix * 36 + n;
            }
            // Bits 36 and up hold prefix+1, which keeps even prefix 00000 at or above bit 36;
            // SerialByDeviceID uses this to tell such ids from plain numbers. Bits 32-35 hold the
            // digit count after the slash, and the low 32 bits hold the number. Example:
            // 00001x/0042 gives (2<<36)|(4<<32)|42.
            return ((prefix + 1) << 36) | ((long)end.Length << 32) | number;
        }

        public static string SerialByDeviceID(long device_id)
        {
            // Ids up to 268435456, or with nothing at bit 36 or above, are printed as plain
            // decimal.
            long prefix = (device_id >> 36) - 1;
            if (device_id <= 268435456 || prefix < 0)
                return device_id.ToString(CultureInfo.InvariantCulture);

            // The digit count restores leading zeros: with 4 digits, number 42 prints as 0042.
            int digits = (int)((device_id >> 32) & 0xF);
            long number = device_id & 0xFFFFFFFF;
            char[] begin = new char[5];
            for (int i = 4; i >= 0; i--)
            {
                begin[i] = base36[(int)(prefix % 36)];
                prefix /= 36;
            }
            // The sixth character is always written as 0, so 00001x/0042 comes back as
            // 000010/0042.
            return new string(begin) + "0/" + number.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        }

        /// <summary>
        /// Decodifica o identifier_id do log do equipamento: 3 letras do tipo do módulo (ex.: "bio", "rfi", "win") e a porta no byte menos significativo
        /// </summary>
        public static string DecodeIdentifier(int identifier, out byte port)
        {
            port = (byte)(identifier & 0xFF);
            char[] type = new char[3];
            for (int i = 0; i < 3; i++)
            {
                // The three bytes above the low byte are read as letters, highest first. Any byte
                // outside a-z gives an empty type, though port has already been set from the low
                // byte.
                type[i] = (char)((identifier >> (24 - 8 * i)) & 0xFF);
                if (type[i] < 'a' || type[i] > 'z')
                    return "";
            }
            return new string(type);
        }
        #endregion
    }
}
