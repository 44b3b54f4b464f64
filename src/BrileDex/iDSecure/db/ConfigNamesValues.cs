/*
 * Stores application settings as rows keyed by the numeric value of a NameValues member, keeping
 * each value as text and converting it when read. CreateTable seeds a new database with defaults
 * and then reloads the configuration. UpdateTable brings an older database forward by running, in
 * ascending order, each block whose version threshold is above the stored version. Get reads one
 * setting through DAL.Load, and Get2 reads one from an already loaded DataTable; both fall back to
 * zero, false or null when no value is found. Set is the single write path: it inserts a missing
 * row, rewrites a changed one and leaves an equal one alone.
 */
using BrileDex.iDSecure.Tools;
using System;
using System.Data;
using System.Data.Common;

namespace BrileDex.iDSecure.db
{
    [TableAttribute()]
    public class ConfigNamesValues : DALobject, IDALCheck
    {
        /// <summary>
        /// Versao is the version the database was at before the upgrade, and each block below runs
        /// only when that version is older than its threshold. A database at 150 skips every block
        /// up to the 146 one and runs the blocks from 155 on.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            if (Versao < 118)
            {
                // These fill ids 44 and 45 only when the value is null or empty, so a label an
                // operator already changed is kept. The texts match the ones CreateTable writes
                // for TraducaoCPF and TraducaoCNPJ.
                DAL.ExecuteNonQuery2(db, "UPDATE confignamesvalues SET Value = 'CPF' WHERE id = 44 AND (Value is null OR Value = '');");
                DAL.ExecuteNonQuery2(db, "UPDATE confignamesvalues SET Value = 'CNPJ' WHERE id = 45 AND (Value is null OR Value = '');");
            }

            if (Versao < 132)
            {
                // Same guard as above: id 103 gets 0 only when it has no value yet.
                DAL.ExecuteNonQuery2(db, "UPDATE confignamesvalues SET Value = 0 where id = 103 AND (VALUE is null OR VALUE = '');");
            }
            if (Versao < 143)
            {
                // The hours setting is derived from the existing days setting, so 2 days gives 48
                // hours. If the days row is missing, Get returns 0 and the hours setting becomes
                // 0.
                int DaysAllowedForADE = Get<int>(NameValues.NumberOfDaysAllowedForADE);
                Set(NameValues.NumberOfHoursAllowedForADE, DaysAllowedForADE * 24, 0, db);
            }

            if (Versao < 146)
            {
                // These are the same values as the dashboard defaults at the end of CreateTable,
                // so upgraded and newly created databases start alike. Set overwrites any
                // differing value already stored for these keys.
                Set(NameValues.dashboardShowPeopleCount, 1, 0, db);
                Set(NameValues.dashboardShowVisitorCount, 1, 0, db);
                Set(NameValues.dashboardShowBiometryCount, 1, 0, db);
                Set(NameValues.dashboardShowCardCount, 1, 0, db);
                Set(NameValues.dashboardShowFaceCount, 0, 0, db);
                Set(NameValues.dashboardShowBiometryInContingency, 1, 0, db);
                Set(NameValues.dashboardShowAccessRulesCount, 0, 0, db);
                Set(NameValues.dashboardShowAccessCount, 1, 0, db);
            }

            if (Versao < 155)
            {
                Set(NameValues.SendContingencyImages, 1, 0, db);
            }

            if (Versao < 157)
            {
                Set(NameValues.ShowPeriodicAlarmEmails, 0, 0, db);
            }

            if (Versao < 172)
            {
                Set(NameValues.DeviceNTPEnabled, 0, 0, db);
                Set(NameValues.DeviceNTPOffset, -3, 0, db);
                Set(NameValues.DeviceNTPServer1, "a.st1.ntp.br", 0, db);
                Set(NameValues.DeviceNTPServer2, "b.st1.ntp.br", 0, db);
            }

            if (Versao < 173)
            {
                // Only the Name text of row 128 changes, and lookups go by id. Set writes Name
                // only when it inserts a row, so a statement like this is the only way an existing
                // row's Name changes.
                DAL.ExecuteNonQuery2(db, "UPDATE confignamesvalues SET Name = 'VisitanteEsconderDataLimite' WHERE id = 128");
            }

            if (Versao < 174)
            {
                Set(NameValues.MonitoringShowCPF, 0, 0, db);
                Set(NameValues.MonitoringHighlightDenied, 0, 0, db);
                Set(NameValues.MonitoringHighlightNotIdentified, 0, 0, db);
            }
        }
        public void AlterTable(string language, int Versao, DbConnection db = null) { }
        /// <summary>
        /// Seeds a new database, and every call passes operator 0. Set skips unchanged values, so
        /// running this over existing rows rewrites only those that differ.
        /// </summary>
        public void CreateTable(string language, DbConnection db = null)
        {
            Set(NameValues.ServerMode, 0, 0, db);
            Set(NameValues.CardTechnology, 0, 0, db);
            Set(NameValues.CardLayout, 0, 0, db);
            Set(NameValues.VisitorTime, 6, 0, db);
            Set(NameValues.DefaultGroup, 1, 0, db);
            Set(NameValues.DefaultContingency, 0, 0, db);
            Set(NameValues.DefaultUserFacial, 1, 0, db);
            Set(NameValues.DefaultVisitorFacial, 1, 0, db);
            Set(NameValues.LogsLogLifeTime, 15, 0, db);
            Set(NameValues.LogsJpgLifeTime, 15, 0, db);
            Set(NameValues.BackupLifeTime, 15, 0, db);

            // The language setting goes through Config.SetLanguage with the same operator 0 and
            // connection as the surrounding Set calls.
            Config.SetLanguage(language, 0, db);

            Set(NameValues.VerificationMode, 1, 0, db);

            Set(NameValues.EmployerName, "", 0, db);
            Set(NameValues.EmployerDocumentType, 0, 0, db);
            Set(NameValues.EmployerDocumentNumber, 0, 0, db);
            Set(NameValues.EmployerDocumentNumberStr, "", 0, db);
            Set(NameValues.EmployerAddress, "", 0, db);
            Set(NameValues.EmployerResponsibleCpf, 0, 0, db);

            Set(NameValues.CreditControl, 0, 0, db);
            Set(NameValues.MonetaryValueForCredit, 0, 0, db);

            Set(NameValues.ManualAuthorization, 0, 0, db);
            Set(NameValues.AllowAccessMessages, 0, 0, db);
            Set(NameValues.ReEntryLockAllowConfig, 0, 0, db);
            Set(NameValues.EscortAllowConfig, 0, 0, db);
            Set(NameValues.DisableAccessMethodsAllowConfig, 0, 0, db);
            Set(NameValues.UseCpfToIdentifyUser, 0, 0, db);
            Set(NameValues.TwoWayAuthConfig, 0, 0, db);
            Set(NameValues.RandomInspect, 0, 0, db);
            Set(NameValues.RandomInspectLockedPeriod, 1800, 0, db);
            Set(NameValues.AllowAccessMessagesPeriod, 5, 0, db);
            Set(NameValues.FreeTextScreenVisitors, 1, 0, db);

            // Daily backup starts enabled only on SQLite and disabled on other databases. The
            // HourDailyBackup write right after this also triggers the backup task sync inside
            // Set.
            if (DAL.IsSQLite)
            {
                Set(NameValues.DailyBackup, 1, 0, db);
            }
            else
            {
                Set(NameValues.DailyBackup, 0, 0, db);
            }
            Set(NameValues.HourDailyBackup, 3600, 0, db);

            Set(NameValues.TraducaoCPF, "CPF", 0, db);
            Set(NameValues.TraducaoCNPJ, "CNPJ", 0, db);

            Set(NameValues.AddReportSignature, 0, 0, db);
            Set(NameValues.ShortIntervalToIgnore, 0, 0, db);
            Set(NameValues.FirstLogin, 1, 0, db);
            Set(NameValues.VisitanteEsconderEmpresaDoVisitante, 0, 0, db);
            Set(NameValues.VisitanteEsconderGrupoDeVisitantes, 0, 0, db);
            Set(NameValues.VisitanteEsconderObservacoes, 0, 0, db);
            Set(NameValues.VisitanteEsconderTelefone, 0, 0, db);
            Set(NameValues.VisitanteEsconderListaNegra, 0, 0, db);
            Set(NameValues.VisitanteEsconderEmpresaAVisitar, 0, 0, db);
            Set(NameValues.VisitanteEsconderQuantidadeVisitantesPresentes, 0, 0, db);
            Set(NameValues.VisitanteEsconderContatoResponsavel, 0, 0, db);
            Set(NameValues.VisitanteEsconderCartaoSelecaoEquipamento, 0, 0, db);
            Set(NameValues.VisitanteEsconderCartaoCadastro, 0, 0, db);
            Set(NameValues.VisitanteEsconderBiometriaCadastro, 0, 0, db);
            Set(NameValues.VisitanteEsconderImpressoes, 0, 0, db);
            Set(NameValues.VisitanteEsconderDataLimite, 0, 0, db);

            Set(NameValues.ImportUserEnabled, 0, 0, db);
            // 1 * 24 * 60 * 60 is 86400, so this period is held in seconds.
            Set(NameValues.ImportUserPeriod, 1 * 24 * 60 * 60, 0, db);   // 1 dia
            Set(NameValues.ActiveDirectoryEnabled, 0, 0, db);
            Set(NameValues.ActiveDirectoryDomain, "", 0, db);
            Set(NameValues.ActiveDirectoryUsername, "", 0, db);
            Set(NameValues.ActiveDirectoryPassword, "", 0, db);
            Set(NameValues.UseIdBio, 1, 0, db);
            Set(NameValues.ArredondamentoHorasTrabalhadas, 1, 0, db);
            Set(NameValues.ArredondamentoHorasExtras, 1, 0, db);
            Set(NameValues.ArredondamentoHorasAtrasos, 1, 0, db);
            Set(NameValues.ArredondamentoHorasSaidaAntecipada, 1, 0, db);
            Set(NameValues.ArredondamentoHorasAusencia, 1, 0, db);
            Set(NameValues.ArredondamentoHorasAfastamento, 1, 0, db);
            Set(NameValues.ADEControl, 1, 0, db);
            Set(NameValues.ValidateCPF, 0, 0, db);
            Set(NameValues.ForceCPFFill, 0, 0, db);
            Set(NameValues.MaxRequestAttempts, 1, 0, db);
            Set(NameValues.EnableExceptionModes, 0, 0, db);
            Set(NameValues.RandomInspectActivateRelay, 0, 0, db);
            Set(NameValues.OccupancyControl, 0, 0, db);
            Set(NameValues.EncryptSqlServer, 0, 0, db);
            Set(NameValues.AllowVehicleWithoutUser, 0, 0, db);
            Set(NameValues.ExpireVisitorsCards, 0, 0, db);
            Set(NameValues.ExpireVisitorsOnDateLimit, 0, 0, db);
            Set(NameValues.PasswordHasNumbers, 0, 0, db);
            Set(NameValues.PasswordHasNonAlphanumeric, 0, 0, db);
            Set(NameValues.PasswordHasUppercase, 0, 0, db);
            Set(NameValues.PasswordHasLowercase, 0, 0, db);
            Set(NameValues.PasswordHasMinimum, 0, 0, db);
            Set(NameValues.PasswordMinimumLength, 0, 0, db);
            Set(NameValues.ShowOpenDoorAtMonitor, 0, 0, db);
            Set(NameValues.SendContingencyImages, 1, 0, db);
            Set(NameValues.dashboardShowPeopleCount, 1, 0, db);
            Set(NameValues.dashboardShowVisitorCount, 1, 0, db);
            Set(NameValues.dashboardShowBiometryCount, 1, 0, db);
            Set(NameValues.dashboardShowCardCount, 1, 0, db);
            Set(NameValues.dashboardShowFaceCount, 0, 0, db);
            Set(NameValues.dashboardShowBiometryInContingency, 1, 0, db);
            Set(NameValues.dashboardShowAccessRulesCount, 0, 0, db);
            Set(NameValues.dashboardShowAccessCount, 1, 0, db);

            // This runs only after every default, including the language, has been written, so the
            // reload sees the complete seeded set.
            Config.LoadConfiguration();
        }
        public void CreateIndexes(DbConnection db = null) { }

        /// <summary>
        /// Shows a row as its name and value, so a row named DefaultGroup holding 1 reads
        /// "DefaultGroup: 1".
        /// </summary>
        public override string TAG => $"{Name}: {Value}";

        [ColumnAttribute(IsPrimaryKey = true, IsIdentity = true)]
        public long? id { get; set; }

        [ColumnAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Every setting is stored as text of up to 4000 characters. The int and long overloads of
        /// Set turn numbers into strings, and Get and Get2 convert them back.
        /// </summary>
        [ColumnAttribute(4000)]
        public string Value { get; set; }

        /// <summary>
        /// Reads a setting from a DataTable that already holds confignamesvalues rows, which avoids
        /// one query per key. Rows are matched by the key's number, so for a key numbered 44 the
        /// filter is id=44.
        /// </summary>
        public static T Get2<T>(DataTable dt, NameValues key)
        {
            T Result;
            var rList = dt.Select("id=" + ((int)key).ToString());

            // A missing row and a DBNull value are treated alike and yield the type's fallback: 0,
            // 0L, null or false. Any other type, enums included, throws here.
            if (rList.Length == 0 || rList[0]["Value"] == System.DBNull.Value)
            {
                if (typeof(T) == typeof(int))
                {
                    // The cast goes through object because C# cannot convert a literal to an open
                    // type parameter directly; at runtime it unboxes into the matching T.
                    Result = (T)(object)0;
                }
                else if (typeof(T) == typeof(long))
                {
                    Result = (T)(object)0L;
                }
                else if (typeof(T) == typeof(string))
                {
                    Result = (T)(object)null;
                }
                else if (typeof(T) == typeof(bool))
                {
                    Result = (T)(object)false;
                }
                else
                {
                    throw new Exception("Sem valor padrão definido");
                }
            }
            else
            {
                if (typeof(T) == typeof(int))
                {
                    Result = (T)(object)Util.GetInt(rList[0]["Value"], 0);
                }
                else if (typeof(T) == typeof(long))
                {
                    Result = (T)(object)Util.GetLong(rList[0]["Value"], 0);
                }
                else if (typeof(T) == typeof(string))
                {
                    // String settings are cast straight from the cell, with no conversion.
                    Result = (T)rList[0]["Value"];
                }
                else if (typeof(T) == typeof(bool))
                {
                    Result = (T)(object)Util.GetBool(rList[0]["Value"]);
                }
                else if (typeof(T).IsEnum)
                {
                    // Enums are built from the stored integer, so a value of "2" becomes the
                    // member numbered 2. This branch returns directly, while the other branches
                    // assign Result.
                    return (T)Enum.ToObject(typeof(T), Util.GetInt(rList[0]["Value"], 0));
                }
                else
                {
                    throw new Exception("Tipo desconhecido");
                }
            }

            return Result;
        }

        /// <summary>
        /// Loads one setting row from the database by the key's number and converts its text the
        /// same way Get2 does. Unlike Get2, it checks only for a missing row and not for a null
        /// Value, and it takes no connection parameter.
        /// </summary>
        public static T Get<T>(NameValues key)
        {
            T Result;
            var nVal = DAL.Load<ConfigNamesValues>((int)key);

            // No row means the fallback: 0, 0L, null or false. Enums and other types throw, so
            // reading an enum setting needs its row to exist.
            if (nVal == null)
            {
                if (typeof(T) == typeof(int))
                {
                    Result = (T)(object)0;
                }
                else if (typeof(T) == typeof(long))
                {
                    Result = (T)(object)0L;
                }
                else if (typeof(T) == typeof(string))
                {
                    Result = (T)(object)null;
                }
                else if (typeof(T) == typeof(bool))
                {
                    Result = (T)(object)false;
                }
                else
                {
                    throw new Exception("Sem valor padrão definido");
                }
            }
            else
            {
                if (typeof(T) == typeof(int))
                {
                    Result = (T)(object)Util.GetInt(nVal.Value, 0);
                }
                else if (typeof(T) == typeof(long))
                {
                    Result = (T)(object)Util.GetLong(nVal.Value, 0);
                }
                else if (typeof(T) == typeof(string))
                {
                    Result = (T)(object)nVal.Value;
                }
                else if (typeof(T) == typeof(bool))
                {
                    Result = (T)(object)Util.GetBool(nVal.Value);
                }
                else if (typeof(T).IsEnum)
                {
                    // Enum settings are stored as integers. Util.GetInt, with 0 as its fallback,
                    // supplies the number that Enum.ToObject maps to a member.
                    return (T)Enum.ToObject(typeof(T), Util.GetInt(nVal.Value, 0));
                }
                else
                {
                    throw new Exception("Tipo desconhecido");
                }
            }

            return Result;
        }

        /// <summary>
        /// The numeric overloads only turn the value into text, so 1800 becomes "1800". They then
        /// defer to the string overload, so every write shares one path.
        /// </summary>
        public static void Set(NameValues key, int nValue, long nOperator, DbConnection db = null)
        {
            Set(key, nValue.ToString(), nOperator, db);
        }

        public static void Set(NameValues key, long nValue, long nOperator, DbConnection db = null)
        {
            Set(key, nValue.ToString(), nOperator, db);
        }

        /// <summary>
        /// nOperator is passed to DAL.Save with each write. db lets callers such as CreateTable and
        /// UpdateTable write through their own connection.
        /// </summary>
        public static void Set(NameValues key, string cValue, long nOperator, DbConnection db = null)
        {
            var nVal = DAL.Load<ConfigNamesValues>((int)key, true, db);

            if (nVal == null)
            {
                // A new row's id is the key's number negated, and its Name is the enum member's
                // name. IdentificationModes.Inserir uses negative ids the same way.
                DAL.Save(db, new ConfigNamesValues
                {
                    id = -(int)key,
                    Name = key.ToString(),
                    Value = cValue
                }, nOperator, false, false);
            }
            else
            {
                // se o valor for diferente, gravar na base
                if (nVal.Value != cValue)
                {
                    // Equal values cause no save, so repeated Set calls with the same value do not
                    // rewrite the row.
                    nVal.Value = cValue;
                    DAL.Save(db, nVal, nOperator, false, false);
                }
            }

            // This runs after every Set of HourDailyBackup, even when the value was unchanged and
            // nothing was saved, so the dailyExecsBackup task is flagged either way.
            if (key == NameValues.HourDailyBackup)
                SyncTask.Set("dailyExecsBackup");
        }
    }
}
