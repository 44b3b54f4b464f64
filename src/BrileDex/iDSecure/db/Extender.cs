/*
 * Extension helpers for the data layer: text escaping for XML and for SQL string literals,
 * comparison of a database value with a property value, and conversions between minute counts,
 * second counts and "hh:mm" text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrileDex.Core.Resources;

namespace BrileDex.iDSecure.db {
    public static class Extender {
        public static IEnumerator<T> ToEnumerator<T>(this T[] array) {
            IEnumerator iterator = array.GetEnumerator();
            while (iterator.MoveNext()) {
                yield return (T)iterator.Current;
            }
        }
        /// <summary>
        /// &amp; is replaced first so the ampersands in entities added afterwards are not escaped
        /// again: "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
        /// </summary>
        public static string EscapeXmlCode(this string str) {
            return str.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
        }
        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash put in front of a
        /// quote is not doubled itself: a'b becomes a\'b.
        /// </summary>
        public static string NoSqlIinject(this string cSQL) {
            return cSQL.Replace(@"\", @"\\").Replace("'", @"\'");
        }

        /// <summary>
        /// DBNull matches null for nullable and string types, false for bool and zero for long and
        /// int, and never matches for other types. Otherwise a null property value matches only for
        /// string, bool is compared after Convert.ToBoolean, and everything else by ToString text.
        /// </summary>
        public static bool IsEquals(this object objRow, object objClass, Type tpClass) {
            if (objRow == DBNull.Value) {
                if (Nullable.GetUnderlyingType(tpClass) != null) {
                    return objClass == null;
                } else if (tpClass == typeof(string)) {
                    return objClass == null;
                } else if (tpClass == typeof(bool)) {
                    return !(bool)objClass;
                } else if (tpClass == typeof(long)) {
                    return (long)objClass == 0;
                } else if (tpClass == typeof(int)) {
                    return (int)objClass == 0;
                } else
                    return false;
            }
            if (objClass == null && tpClass == typeof(string))
                return true;
            if (objClass == null)
                return false;
            if (tpClass == typeof(bool))
                return Convert.ToBoolean(objRow) == (bool)objClass;
            return objRow.ToString() == objClass.ToString();
        }
        public static string RemoveLast(this string value, string remove) {
            if (value != null && value.EndsWith(remove))
                return value.Substring(0, value.Length - remove.Length);
            else
                return value;
        }
        /// <summary>
        /// Covers 0 to 47:59. Values from 24 hours on get an "n" prefix with 24 hours taken off, so
        /// 1530 gives "n01:30", and 2880 (48 hours) throws.
        /// </summary>
        public static string ToHour(this int minutes) {
            int h = minutes / 60;
            int m = minutes % 60;
            if (h > 47) {
                throw new Exception("Fora do limite de 48 horas");
            } else if (h > 23) {
                h -= 24;
                return "n" + h.ToString("00") + ":" + m.ToString("00");
            } else {
                return h.ToString("00") + ":" + m.ToString("00");
            }
        }
        public static string ToHour(this int? minutes) {
            if (minutes.HasValue) {
                return ToHour(minutes.Value);
            } else
                return "";
        }

        /// <summary>
        /// Needs exactly one colon: "08:30" gives 510, a part Util.GetInt cannot read counts as 0,
        /// and "8" gives null (ToMinutes returns 0 instead).
        /// </summary>
        public static int? ToMinutesOrNull(this string HourMinute) {
            string[] hm = HourMinute.Split(':');
            if (hm.Length == 2)
                return 60 * Util.GetInt(hm[0], 0) + Util.GetInt(hm[1], 0);
            else
                return null;
        }
        public static int ToMinutes(this string HourMinute) {
            string[] hm = HourMinute.Split(':');
            if (hm.Length == 2)
                return 60 * Util.GetInt(hm[0], 0) + Util.GetInt(hm[1], 0);
            else
                return 0;
        }
        /// <summary>
        /// Zero gives an empty string. For 90, minutes gives "90", hour gives "1:30" and
        /// hourDecimal gives "1.50", the last in the current culture's number format.
        /// </summary>
        public static string ToFormat(this int value, CodeUnity unit) {
            if (value == 0) {
                return "";
            } else if (unit == CodeUnity.minutes) {
                return value.ToString();
            } else if (unit == CodeUnity.hour) {
                int hora = value / 60;
                int minutos = value % 60;
                return string.Format("{0}:{1:00}", hora, minutos);
            } else if (unit == CodeUnity.hourDecimal) {
                return string.Format("{0:N2}", value / 60.0);
            } else
                return "?";
        }
        /// <summary>
        /// Same as ToFormat but the input is in seconds, so 5400 gives "90", "1:30" or "1.50". With
        /// showZero true a zero yields an empty string; with false it is formatted, such as "0:00".
        /// </summary>
        public static string ToFormatSecond(this int value, CodeUnity unit, bool showZero = true) {
            if (value == 0 && showZero) {
                return "";
            } else if (unit == CodeUnity.minutes) {
                return (value / 60).ToString();
            } else if (unit == CodeUnity.hour) {
                int hora = value / 60 / 60;
                int minutos = value / 60 % 60;
                return string.Format("{0}:{1:00}", hora, minutos);
            } else if (unit == CodeUnity.hourDecimal) {
                return string.Format("{0:N2}", value / 3600.0);
            } else
                return "?";
        }
    }
}
