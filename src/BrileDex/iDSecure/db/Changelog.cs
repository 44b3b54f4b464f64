/*
 * Keeps an audit trail of data changes: each insert, update or delete is stored as a ChangeLogs
 * row whose oldValue and newValue hold an HTML fragment of column labels and values.
 * CreateChangeLog works out the kind of change from which DataRows are present. For Users and
 * Groups it also logs the membership differences in UserGroups. It then hands off to DoChangeLog,
 * which formats both rows with ValuesToExhibitionMode under the per-table rules from
 * GetTableSpecifics and saves the result. Search builds a SQL filter from the search text plus
 * query-string parameters of the current WCF web request, and UpdateTable migrates the table by
 * schema version.
 */
using BrileDex.Core.Resources;
using BrileDex.Core.Tools;
using BrileDex.Core.DB.ChangeLogs;
using BrileDex.iDSecure.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.ServiceModel.Web;

namespace BrileDex.iDSecure.db
{
    /// <summary>
    /// Each property marked Column maps to a column of the ChangeLogs table; TipoLog has no Column
    /// attribute and only wraps Tipo.
    /// </summary>
    [Table]
    public class ChangeLogs : DALobject, IDALCheck, IListResult<ChangeLogs>
    {
        /// <summary>
        /// Static, process-wide list: CreateChangeLog appends the id of every inserted Users or
        /// Groups row, with 0 if the id cannot be read, and nothing in this class ever removes
        /// entries.
        /// </summary>
        public static List<long> usersInserted = new List<long>();

        public void AlterTable(string language, int Versao, DbConnection db = null)
        {
        }

        public void CreateIndexes(DbConnection db = null)
        {
        }

        public void CreateTable(string Language, DbConnection db = null)
        {

        }

        /// <summary>
        /// The version checks add up, so a database below 121 runs both the rebuild block and the
        /// masking block at 132.
        /// </summary>
        public void UpdateTable(string language, int Versao, DbConnection db = null)
        {
            //0 - versão anterior a 1.2.1
            if (Versao < 121)
            {
                // MySQL and SQLite rename the table so it can be recreated below from the class
                // definition, with the 8000-character value columns, and the rows copied back.
                if (DAL.IsMySql || DAL.IsSQLite)
                {
                    DAL.ExecuteNonQuery2(db,
                        300,
                        "ALTER TABLE ChangeLogs RENAME TO ChangeLogs_TEMP"
                        );
                }
                else if (DAL.IsMsSql)
                {
                    // SQL Server widens both value columns in place, which is why the rebuild
                    // below is limited to the other engines.
                    DAL.ExecuteNonQuery2(db,
                        300,
                       $"ALTER TABLE ChangeLogs ALTER COLUMN {nameof(newValue)} varchar(8000)"
                       );

                    DAL.ExecuteNonQuery2(db,
                       300,
                      $"ALTER TABLE ChangeLogs ALTER COLUMN {nameof(oldValue)} varchar(8000)"
                      );

                }

                if (!DAL.IsMsSql)
                {
                    // DAL.CreateTable produces the DDL from this class's Column attributes, so the
                    // new table matches the current properties.
                    var sql = DAL.CreateTable<ChangeLogs>(null);

                    DAL.ExecuteNonQuery2(db,
                        300,
                        sql);

                    // Only the listed columns are copied; oldValue, newValue and operatorName get
                    // no data from ChangeLogs_TEMP.
                    DAL.ExecuteNonQuery2(db,
                    300,
                   $@"INSERT INTO {nameof(ChangeLogs)} ({nameof(id_Log)}, {nameof(id_User)}, {nameof(Tabela)}, {nameof(id_Tabela)}, {nameof(Tipo)}, {nameof(Data)}, {nameof(Log_Tag)}, {nameof(Log)})" +
                   $"SELECT {nameof(id_Log)}, {nameof(id_User)}, {nameof(Tabela)}, {nameof(id_Tabela)}, {nameof(Tipo)}, {nameof(Data)}, {nameof(Log_Tag)}, {nameof(Log)} FROM {nameof(ChangeLogs)}_TEMP");

                    // If the temp table cannot be dropped, the error is logged and swallowed, and
                    // the copied rows in the new table stay in place.
                    try
                    {
                        DAL.ExecuteNonQuery2(db,
                        300,
                        "DROP TABLE ChangeLogs_TEMP");
                    }
                    catch (Exception ex)
                    {
                        Logger.AddLog($"Erro ao deletar tabela {nameof(ChangeLogs)}_TEMP: " + ex.Message);
                        LogFile.Error(ex, $"Erro ao deletar tabela {nameof(ChangeLogs)}_TEMP: ");
                    }
                }
            }

            if (Versao < 132)
            {
                // Runs on every engine: in ConfigNamesValues entries whose oldValue contains
                // "ID</b>: 101", both stored values are overwritten with a fixed text that shows
                // asterisks in place of the value.
                DAL.ExecuteNonQuery2(db,
                300,
                $"UPDATE Changelogs SET {nameof(oldValue)} = '<b>ID</b>: 101<br> <b>Valor</b>: ********', {nameof(newValue)} = '<b>ID</b>: 101<br> <b>Valor</b>: ********' WHERE {nameof(Tabela)} = '{nameof(ConfigNamesValues)}' and {nameof(oldValue)} like '%ID</b>: 101%'");
            }
        }

        /// <summary>
        /// Identity key; it is nullable so an unsaved entry carries no id until DAL.Save assigns
        /// one.
        /// </summary>
        [Column(IsPrimaryKey = true, IsIdentity = true)]
        public long? id_Log { get; set; }
        /// <summary>
        /// Holds the operator who made the change (the creators set it to idOperator); Search
        /// filters on it through the id_User query parameter.
        /// </summary>
        [Column]
        public long id_User { get; set; }

        /// <summary>
        /// Filled from Operators.name when the entry is created.
        /// </summary>
        [Column]//for use only
        public string operatorName { get; set; }

        /// <summary>
        /// Name of the changed table; QR code entries leave it empty.
        /// </summary>
        [Column]
        public string Tabela { get; set; }
        /// <summary>
        /// None of the creators in this class set it, so their entries keep 0.
        /// </summary>
        [Column]
        public long id_Tabela { get; set; }
        /// <summary>
        /// Numeric form of ChangeLogType; Search filters on it through the idType query parameter.
        /// </summary>
        [Column]
        public long Tipo { get; set; }

        /// <summary>
        /// Casts both ways with no range check, so an unknown stored number comes back as an
        /// undefined ChangeLogType value.
        /// </summary>
        public ChangeLogType TipoLog
        {
            get
            {
                return (ChangeLogType)Tipo;
            }
            set
            {
                this.Tipo = (int)value;
            }
        }
        /// <summary>
        /// Set from DateTime.Now (local time) at creation; Search's dtStart and dtEnd bounds
        /// compare against it.
        /// </summary>
        [Column]
        public DateTime Data { get; set; }
        [Column(ColumnTypes.varchar, 250)]
        public string Log_Tag { get; set; }
        [Column(ColumnTypes.text, 50)]
        public string Log { get; set; }

        /// <summary>
        /// Both value columns hold the HTML fragments built by ValuesToExhibitionMode.
        /// </summary>
        [Column(ColumnTypes.varchar, 8000)]
        public string oldValue { get; set; }
        [Column(ColumnTypes.varchar, 8000)]
        public string newValue { get; set; }

        public override string TAG => nameof(db.ChangeLogs);

        /// <summary>
        /// Needs a current WCF web operation context, because the extra filters come from the
        /// request's query string; the where built here goes back to the caller through ref.
        /// </summary>
        public ChangeLogs[] Search(ref string where, ref string searchTotal, string order, int limit, int offset, ref string value, long idOperator = 1)
        {
            long idUser = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["id_User"], 0);
            if (string.IsNullOrEmpty(value))
            {
                where = "";
            }
            else
            {
                // Single quotes are doubled, and on MySQL backslashes too, because the text is put
                // straight into LIKE literals.
                var search = value.Replace("'", "''");
                if (DAL.IsMySql)
                {
                    search = search.Replace("\\", "\\\\");
                }
                where = $"({nameof(Tabela)} like '%" + search + "%' OR " +
                        $"{nameof(oldValue)} like '%" + search + "%' OR " +
                        $"{nameof(newValue)} like '%" + search + "%')";
            }

            // Only a positive id_User adds a filter; a missing or non-numeric parameter falls back
            // to 0 and is ignored.
            if (idUser > 0)
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where += " AND ";
                }

                where += $"{nameof(id_User)}=" + idUser;
            }


            var idType = Util.GetInt(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["idType"], 0);
            // The fallback is 0 and 0 passes this test, so with no idType parameter the query
            // still gets Tipo=0; only a negative idType turns this filter off.
            if (idType >= 0)
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where += " AND ";
                }

                where += $"{nameof(Tipo)}=" + idType;
            }

            var dtStart = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["dtStart"], 0);
            // dtStart is read as Unix seconds, turned into a DateTime and written in DAL's date
            // format; the bound is inclusive.
            if (dtStart > 0)
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where += " AND ";
                }

                where += $"{nameof(Data)}>='" + Util.ConvertFromUnix(dtStart).ToString(DAL.ReturnDateTimeFormat()) + "'";
            }

            var dtEnd = Util.GetLong(WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters["dtEnd"], 0);
            // Inclusive upper bound on Data, built the same way as dtStart; 0 or missing means no
            // bound.
            if (dtEnd > 0)
            {
                if (!string.IsNullOrEmpty(where))
                {
                    where += " AND ";
                }

                where += $"{nameof(Data)}<='" + Util.ConvertFromUnix(dtEnd).ToString(DAL.ReturnDateTimeFormat()) + "'";
            }


            return DAL.Array<db.ChangeLogs>(where, order, limit, offset);
        }

        /// <summary>
        /// The row pair shows the change: old only means delete, new only means insert, both mean
        /// update.
        /// </summary>
        public static void CreateChangeLog(long idOperator, string table, long idValue, DataRow oldValue, DataRow newValue)
        {

            // With both rows null the type is Error, and the entry is still written further down
            // unless the table is UserGroups.
            var type = InferChangeLogType(oldValue, newValue);
            if (table == "Users" || table == "Groups")
            {
                if (type == ChangeLogType.Insert)
                {
                    // Runs for Groups as well as Users and reads the "id" column of the new row.
                    usersInserted.Add(Util.GetLong(newValue["id"], 0));
                }
                DoForUserGroups(idOperator, oldValue, newValue);
            }

            // UserGroups changes are logged only through DoForUserGroups, not as direct entries.
            if (table == nameof(UserGroups))//no need to list userGroups on changelogs
                return;

            DoChangeLog(idOperator, table, type, oldValue, newValue);
        }

        //Cria despachos para novos ChangeLogs que sejam QR Code
        public static void CreateQRChangeLog(long idOperator, string value, bool QRCreated = false)
        {
            //Adiciona o texto necessário ao valor do novo QR code editado
            string textValue = $"<b>{Localization.Translate("number")}:</b> " + value;

            //Recorre ao operador que executou a ação para poder efetuar o learLog de forma correta.
            var operatorName = DAL.Load<Operators>(idOperator, true, (System.Data.Common.DbConnection)null, 0).name;

            //Efetua o changeLog. Caso o bool esteja a true, significa que o operador criou um qr code. Caso o bool esteja a false, significa que o operador eliminou um QR code
            var Changelog = new db.ChangeLogs
            {
                id_User = idOperator,
                operatorName = operatorName,
                Tabela = "",
                Tipo = (QRCreated == true ? (int)ChangeLogType.QRCodeCreate : (int)ChangeLogType.QRCodePrint),
                newValue = textValue,
                oldValue = "",
                Data = DateTime.Now,
                Log_Tag = null,
                Log = "",
            };

            // The entry carries only newValue; oldValue and Tabela are empty, so Search's text
            // filter can match it only through newValue.
            DAL.Save<db.ChangeLogs>((DbConnection)null, Changelog, false);
        }

        /// <summary>
        /// Decision table: old+new gives Update, old only gives Delete, new only gives Insert, and
        /// neither gives Error.
        /// </summary>
        private static ChangeLogType InferChangeLogType(DataRow oldValue, DataRow newValue)
        {
            if (oldValue != null)
            {
                if (newValue == null)
                {
                    return ChangeLogType.Delete;
                }

                return ChangeLogType.Update;
            }
            else
            {
                if (newValue == null)
                {
                    return ChangeLogType.Error;
                }

                return ChangeLogType.Insert;
            }
        }

        /// <summary>
        /// Each row is formatted against the other, so an update lists only changed columns (plus
        /// forced ones) on each side; for insert or delete the missing side gives an empty string.
        /// </summary>
        public static void DoChangeLog(Int64 idOperator, string table, ChangeLogType type, DataRow oldValue, DataRow newValue)
        {
            TableSpecifics tableSpecifics = GetTableSpecifics(table);

            // The arguments swap between the two calls so each side is compared with its
            // counterpart.
            var oldValues = ValuesToExhibitionMode(oldValue, newValue, tableSpecifics);
            var newValues = ValuesToExhibitionMode(newValue, oldValue, tableSpecifics);

            //Recorre ao operador que executou a ação para poder efetuar o learLog de forma correta.
            var operatorName = DAL.Load<Operators>(idOperator, true, (System.Data.Common.DbConnection)null, 0).name;

            var Changelog = new ChangeLogs
            {
                id_User = idOperator,
                operatorName = operatorName,
                Tabela = table,
                Tipo = (int)type,
                newValue = newValues,
                oldValue = oldValues,
                Data = DateTime.Now,
                Log_Tag = null,
                Log = "",
            };

            DAL.Save<db.ChangeLogs>((DbConnection)null, Changelog, false);
        }

        /// <summary>
        /// Both rows are read by column position, so comparisonData must have the same column order
        /// as data. Each shown column becomes "&lt;b&gt;label&lt;/b&gt;: value", followed by a
        /// &lt;br&gt; unless it is the table's last column.
        /// </summary>
        public static string ValuesToExhibitionMode(DataRow data, DataRow comparisonData, TableSpecifics tableSpecifics)
        {
            int activePosition = 0;
            // This flag carries over to the next column: once a column's value is
            // "ActiveDirectoryPassword", a following column named Value is shown as asterisks,
            // e.g. Name="ActiveDirectoryPassword", Value="x" shows Value as ********.
            bool activeDirActvie = false;

            string exhibitionString = "";
            if (data != null)
            {
                foreach (DataColumn col in data.Table.Columns)
                {
                    var columnName = col.ColumnName;
                    // DBNull turns into an empty string here, so a null column counts as empty in
                    // ShouldShowColumn.
                    var value = data[activePosition].ToString();

                    string comparisonValue;

                    //Caso o coluna de valor seja o valor da password do AD e esteja ativo, substitui o valor por *
                    if (columnName == "Value" & activeDirActvie)
                    {
                        //Substitui o valor * para ocultar password do DA nos changeLogs
                        value = "********";
                        comparisonValue = "*********";
                    }

                    //Verfica se o valor da coluna é o da AD e se o campo AD está ativo
                    activeDirActvie = value == "ActiveDirectoryPassword";

                    //Caso seja o caso de opderações como update ou delete, quando os dados são enviados com dois dataRows, atualiza o exhibitionString da seguinte forma
                    if (comparisonData != null)
                    {
                        comparisonValue = comparisonData[activePosition].ToString();

                        // The label is translated and the value first mapped through
                        // valueTranslater, then HTML-escaped, with & first so the entities added
                        // for < and > are not escaped again.
                        if (ShouldShowColumn(columnName, tableSpecifics, value, comparisonValue))
                        {
                            exhibitionString += $"<b>{Localization.Translate(columnName)}</b>: {GetValue(tableSpecifics.valueTranslater, columnName, value).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")}{(col.Ordinal + 1 < data.Table.Columns.Count ? $"<br> " : "")}";
                        }
                    }
                    //Operações como o insert, em que só um datarow é enviado. Neste caso atualiza o exhibitionString da seguinte forma
                    else if (ShouldShowColumn(columnName, tableSpecifics, value))
                    {
                        // Single-row case (insert or delete): empty values are skipped unless the
                        // column is forced, and the separator here has no trailing space.
                        exhibitionString += $"<b>{Localization.Translate(columnName)}</b>: {GetValue(tableSpecifics.valueTranslater, columnName, value).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")}{(col.Ordinal + 1 < data.Table.Columns.Count ? $"<br>" : "")}";
                    }

                    activePosition++;
                }
            }
            else
            {
                exhibitionString = "";
            }

            return exhibitionString;
        }

        /// <summary>
        /// Update rule: a column listed in noShowColumns is never shown; otherwise it is shown if
        /// it is in mustShowColumns or its value differs from the other row.
        /// </summary>
        private static bool ShouldShowColumn(string columnName, TableSpecifics specifics, string value, string comparisonValue)
        {
            return !specifics.noShowColumns.Contains(columnName) && (specifics.mustShowColumns.Contains(columnName) || value != comparisonValue);
        }

        /// <summary>
        /// Single-row rule: excluded columns are hidden; otherwise a column is shown if forced or
        /// non-empty.
        /// </summary>
        private static bool ShouldShowColumn(string columnName, TableSpecifics specifics, string value)
        {
            return !specifics.noShowColumns.Contains(columnName) && (specifics.mustShowColumns.Contains(columnName) || !string.IsNullOrEmpty(value));
        }

        /// <summary>
        /// Looks up the display text for a raw value of one column; e.g. if
        /// translater["status"]["1"] is "Active", value "1" in column status returns "Active", and
        /// anything not mapped comes back unchanged.
        /// </summary>
        private static string GetValue(Dictionary<string, Dictionary<string, string>> translater, string columnName, string value)
        {
            if (translater.ContainsKey(columnName) && translater[columnName].ContainsKey(value))
            {
                return translater[columnName][value];
            }

            return value;
        }

        /// <summary>
        /// Both group lists are read from UserGroups as it is at call time; on insert the old id is
        /// 0, so the old list is empty and every current group of the new id is logged as an
        /// insert, and the reverse holds for delete.
        /// </summary>
        private static void DoForUserGroups(Int64 idOperator, DataRow oldUser, DataRow newUser)
        {
            var oldId = oldUser != null ? Util.GetLong(oldUser["id"], 0) : 0;
            var newId = newUser != null ? Util.GetLong(newUser["id"], 0) : 0;
            List<long> oldGroups = new List<long>();
            List<long> newGroups = new List<long>();

            if (oldId > 0)
            {
                oldGroups = UserGroups.ListGroupsByUser(oldId);
            }

            if (newId > 0)
            {
                newGroups = UserGroups.ListGroupsByUser(newId);
            }

            foreach (var group in oldGroups)
            {
                if (!newGroups.Contains(group))
                {

                    // The first matching UserGroups row is used as the deleted row, so its columns
                    // appear in the entry.
                    var userGroup = DAL.Select($@"SELECT * FROM UserGroups WHERE idUser = {oldId} AND idGroup = {group}").Rows[0];

                    DoChangeLog(idOperator, nameof(UserGroups), ChangeLogType.Delete, userGroup, null);
                }
            }

            foreach (var group in newGroups)
            {
                if (!oldGroups.Contains(group))
                {
                    // The current membership row becomes the new side of an Insert entry.
                    var userGroup = DAL.Select($@"SELECT * FROM UserGroups WHERE idUser = {newId} AND idGroup = {group}").Rows[0];

                    DoChangeLog(idOperator, nameof(UserGroups), ChangeLogType.Insert, null, userGroup);
                }
            }
        }

        /// <summary>
        /// Builds a new ChangeFactory on every call and returns the table's noShowColumns,
        /// mustShowColumns and valueTranslater rules used by the formatting above.
        /// </summary>
        public static TableSpecifics GetTableSpecifics(string table)
        {
            var factory = new ChangeFactory();
            var logs = factory.GetChangeLogs(table);
            return logs.GetSpecifics();
        }
    }
}
