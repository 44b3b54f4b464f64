/*
 * Builds per-user time-attendance PDF reports from a query result, in one of four layouts chosen
 * by a type string: "dayrecords", "attdays", "attdaysperweek" or "attlogsdetailed". GetReport
 * walks the rows and calls NewUserReport each time the user id changes. For each row it calls one
 * of the AddUserData methods, which only buffer values in the DataTable Dados. The buffered rows
 * become PDF rows only when the block is flushed through EndDataBlock: either by the next
 * NewUserReport or by the base class End call. Each flush writes the column header, the data rows,
 * the totals and the signatures, then adds the finished table to listTables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data;

using BrileDex.Core.Resources;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    public class PdfReport : Tools.PDFbase, IDisposable
    {
        /// <summary>
        /// Bold 7-point font for column headings and the totals caption; the data rows use the
        /// 9-point fntData set in Init.
        /// </summary>
        private Font fntHeader;

        //Tabela sendo utilizada
        private PdfPTable table;

        /// <summary>
        /// Rows buffered for the user being rendered. It stays null until the first NewUserReport,
        /// so a non-null value is what tells NewUserReport that a previous user's block still has
        /// to be flushed.
        /// </summary>
        private DataTable Dados;

        /// <summary>
        /// Array contendo os nomes dos dias da semana
        /// </summary>
        string[] weekDays;

        /// <summary>
        /// Totais do relatório de espelho de Ponto
        /// </summary>
        int TotalWorkDay;
        /// <summary>
        /// Running sums in seconds of the values given to AddUserDataAttDays, reset to zero by
        /// NewUserReport. TotalWorkDay and TotalAbsentDays count days instead of seconds.
        /// </summary>
        int TotalWorkTime;
        int TotalAbsentDays;
        int TotalAbsentTime;
        int TotalLateTime;
        int TotalEarlyTime;
        int TotalOverTime;
        
        /// <summary>
        /// Sets up portrait layout, the fonts and the localized weekday names before any report is
        /// built.
        /// </summary>
        protected override void Init()
        {
            IsPaisagem = false;
            fntHeader = FontFactory.GetFont(BaseFont.HELVETICA, 7, Font.BOLD);
            fntData = FontFactory.GetFont(BaseFont.HELVETICA, 9);
            // Order is Sunday first, matching DayOfWeek numbering (Sunday = 0), because rows index
            // this array with (int)data.DayOfWeek.
            weekDays = new string[] { Localization.Translate("dom"), Localization.Translate("seg"), Localization.Translate("ter"),
                                      Localization.Translate("qua"), Localization.Translate("qui"), Localization.Translate("sex"),
                                      Localization.Translate("sab")};
        }

        /// <summary>
        /// Starts a new per-user block: flushes the previous one, resets the totals, and defines
        /// the buffered columns and the PDF table with the same column count. It then fills the
        /// table's first rows with the employer block, the report title and a line with the user
        /// id, name, CPF, department and date range.
        /// </summary>
        public void NewUserReport(string type, string[] headers, long idUser, string user, string cpf, string depto, DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
        {
            //Finaliza o relatório anterior.
            if(Dados != null)
            {
                // Must run before Dados and table are replaced, otherwise the previous user's
                // buffered rows would be lost. It passes false as the end flag, since more users
                // follow.
                this.EndDataBlock(false, type);
            }

            //Reset de contadors
            TotalWorkDay = TotalWorkTime = TotalAbsentDays = TotalAbsentTime = TotalLateTime = TotalEarlyTime = TotalOverTime = 0;

            //Cria nova tabela de dados            
            Dados = new DataTable();
            // Column names here must match the order of the values pushed by the matching
            // AddUserData method, because rows are added positionally.
            if (type == "dayrecords")
            {
                this.Dados.Columns.Add("Data");
                this.Dados.Columns.Add("Semana");
                this.Dados.Columns.Add("times");
                this.Dados.Columns.Add("QTD");
            }
            else if(type == "attdays" || type == "attdaysperweek")
            {
                this.Dados.Columns.Add("Data");
                this.Dados.Columns.Add("Semana");
                this.Dados.Columns.Add("E1");
                this.Dados.Columns.Add("S1");
                this.Dados.Columns.Add("E2");
                this.Dados.Columns.Add("S2");
                this.Dados.Columns.Add("Working");
                this.Dados.Columns.Add("Overtime");
                this.Dados.Columns.Add("Late");
                this.Dados.Columns.Add("Early");
                this.Dados.Columns.Add("Absence");
                this.Dados.Columns.Add("Type");
                this.Dados.Columns.Add("Time");                
            }
            else if (type == "attlogsdetailed")
            {
                this.Dados.Columns.Add("department");
                this.Dados.Columns.Add("userId");
                this.Dados.Columns.Add("userName");
                this.Dados.Columns.Add("time");
                this.Dados.Columns.Add("logTypeName");
            }
            
            //Cria a tabela PDF
            table = new PdfPTable(Dados.Columns.Count);
            table.WidthPercentage = 100;

            if (type == "dayrecords")
            {//Fixa tamanho das colunas
                // Relative widths, one per column: 4 for dayrecords, 13 for attdays and 5 for
                // attlogsdetailed. The array length must equal the column count given to the
                // PdfPTable.
                table.SetWidths(new float[] { 5, 3, 8, 3 });            
            }
            else if (type == "attdays" || type == "attdaysperweek")
            {
                table.SetWidths(new float[] { 7, 4, 4, 4, 4, 4, 5, 5, 5, 5, 5, 8, 4 });
            }
            else if (type == "attlogsdetailed")
            {
                table.SetWidths(new float[] { 10, 5, 10, 10, 10 });
            }

            // Single-column nested table holding the employer data. It is wrapped in one cell
            // spanning every column of the main table so it occupies a full row.
            PdfPTable header = new PdfPTable(1);
            header.WidthPercentage = 100;
            header.SetWidths(new float[] { 10 });
            AddEmployer(ref header, razaoSocial, tipoDoc, docNumber, endereco);
           
            table.AddCell(new PdfPCell(header) { Colspan = this.Dados.Columns.Count, Border = 0 } );

            PdfPTable title = new PdfPTable(6);
            title.WidthPercentage = 100;
            title.SetWidths(new float[] {10, 20, 15, 50, 40, 40});
            // Title defaults to the monthly schedule text, which is the one the "attdays" type
            // keeps; the other three types override it below.
            string titulo = Localization.Translate("pdfScheduleMonthly");
            if(type == "attdaysperweek")            
                titulo = Localization.Translate("RelatorioResumoSemanal");
            if (type == "dayrecords")            
                titulo = Localization.Translate("pdfReportDaily");
            if (type == "attlogsdetailed")
                titulo = Localization.Translate("pdfAttLogsDetailed");

            title.AddCell(new PdfPCell(new Phrase(titulo, fntTitle))
                                        { HorizontalAlignment = Element.ALIGN_CENTER, Border = Rectangle.BOTTOM_BORDER, Colspan = 6, FixedHeight = 30});
            
            this.table.AddCell(new PdfPCell(title) { Colspan = this.Dados.Columns.Count, Border = 0 });
            
            PdfPTable userTable = new PdfPTable(3);
            userTable.WidthPercentage = 100;
            userTable.SetWidths(new float[] { 10, 30, 10});
                       
            // Three cells in one row: the user id, then name with CPF and department, then the
            // localized date range built from dtInicio and dtFim.
            userTable.AddCell(NewCell(Localization.Translate("id") + ": " + idUser.ToString(), 0, 5, 0, 20, null, null, 1, 1));
            userTable.AddCell(NewCell(user + " " + Localization.Translate("TraducaoCPF") + ": " + cpf + " - " + depto, 0, 5, 0, 20, null, null, 1, 1));
            userTable.AddCell(NewCell(Localization.TranslateArgs("pdfDateRange", dtInicio, dtFim), 2, 5, 0, 20, null, null, 1, 1));

            this.table.AddCell(new PdfPCell(userTable) { Colspan = this.Dados.Columns.Count, Border = 0 });
        }

        public void AddUserDataAttLogsDetailed(string dep, long userId, string userName, DateTime time, string logTypeName)
        {
            // Values follow the column order department, userId, userName, time, logTypeName set
            // up in NewUserReport.
            Dados.Rows.Add(new object[] { dep, userId, userName, time, logTypeName});
        }
        public void AddUserDataDayRecords(DateTime data, params string[] times) 
        {
            // Joins the punch times with a space after each. For example, ["08:00 ", "12:00 "]
            // becomes one string with both times in order.
            string marcacoes = "";             
            for (int i = 0; i < times.Length; i++)            
                marcacoes += times[i] + " ";
            
            // QTD is the number of punches for the day, taken from the length of times.
            Dados.Rows.Add(new object[] { data.ToString(Localization.Translate("DateTimeFormat")), weekDays[(int)data.DayOfWeek], marcacoes, times.Length });
        }
        public void AddUserDataAttDays(DateTime data, string in1, string out1, string in2, string out2, int worktime, int overtime, int late, int early, int absence, string exTypes, int exTimes)
        {
            // Second-based durations are turned into hour-formatted text for display, while the
            // raw integers are kept below for the totals.
            Dados.Rows.Add(new object[] { data.ToString(Localization.Translate("DateTimeFormat")), weekDays[(int)data.DayOfWeek], in1, out1, in2, out2,
                                          Extender.ToFormatSecond(worktime, CodeUnity.hour, true),
                                          Extender.ToFormatSecond(overtime, CodeUnity.hour, true),
                                          Extender.ToFormatSecond(late, CodeUnity.hour, true),
                                          Extender.ToFormatSecond(early, CodeUnity.hour, true),
                                          Extender.ToFormatSecond(absence, CodeUnity.hour, true),
                                          exTypes,
                                          Extender.ToFormatSecond(exTimes, CodeUnity.hour, true)});

            // A day counts as a work day when any time was worked. It counts as an absent day only
            // when no time was worked and some absence was recorded; a day with both zero counts
            // as neither.
            if (worktime > 0)
            {
                this.TotalWorkDay++;
                this.TotalWorkTime += worktime;
            }
            else if (absence > 0)
                this.TotalAbsentDays++;

            // These sums grow for every day regardless of how the day was classified above.
            this.TotalAbsentTime += absence;
            this.TotalLateTime += late;
            this.TotalEarlyTime += early;
            this.TotalOverTime += overtime;
        }

        private void RenderHeader(string type)
        {
            // Builds a two-row header over the 13 attdays columns. Data and Week span both rows,
            // and the first row has groups of 2, 2, 5 and 2 columns, so 2+2+2+5+2 = 13.
            if(type == "attdays" || type == "attdaysperweek" )
            {                                                        
                
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Data"), fntHeader)) { Rowspan = 2, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray  });
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Week"), fntHeader)) { Rowspan = 2, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray });
                                
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Turno") + " 1", fntHeader)) { Colspan = 2, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray });
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Turno") + " 2", fntHeader)) { Colspan = 2, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray });                
                
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Totais"), fntHeader)) { Colspan = 5, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray });
                table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Afastamento"), fntHeader)) { Colspan = 2, HorizontalAlignment = Element.ALIGN_CENTER, VerticalAlignment = Element.ALIGN_MIDDLE, BackgroundColor = BaseColor.LightGray });

                // The 11 labels fill the second header row, since the first two columns are
                // already taken by the row-spanning Data and Week cells.
                RenderTitle(table, fntHeader, Localization.Translate("In"), Localization.Translate("Out"), Localization.Translate("In"), Localization.Translate("Out"), 
                                              Localization.Translate("Working"), Localization.Translate("overtime"), Localization.Translate("late"), Localization.Translate("early"), Localization.Translate("Absence"), Localization.Translate("Type"), Localization.Translate("time"));    
            }
            else if (type == "dayrecords")            
                RenderTitle(table, fntHeader, Localization.Translate("Data"), Localization.Translate("Week"), Localization.Translate("Marcacoes"), Localization.Translate("QTD"));            
            else if (type == "attlogsdetailed")
                RenderTitle(table, fntHeader, Localization.Translate("Department"), Localization.Translate("UserId"), 
                                              Localization.Translate("UserName"), Localization.Translate("DateTime"),
                                              Localization.Translate("LogTypeName"));                            
        }

        
        /// <summary>
        /// Arredonda os dados de tempos conforme configuracao parâmetrizada
        /// Configuracao 4 : Arredonda para cima
        /// Configuracao 5 : Arredonda para baixo
        /// Outras configurações deixa o valor sem arredondar
        /// </summary>
        /// <param name="tempoSegundos"></param>
        /// <returns></returns>
        private int Arredondar(int tempoSegundos, int configuracao)
        {
            // Rounds only positive values to whole hours. For example, 5400 s becomes 7200 with
            // setting 4 and 3600 with setting 5; any other setting, or zero, returns the input
            // unchanged.
            if (tempoSegundos > 0)
            {
                //Arredonda para cima - 4
                if (configuracao == 4)
                    tempoSegundos = Convert.ToInt32(Math.Ceiling(tempoSegundos / 3600.0) * 3600);
                //Arredonda para baixo - 5
                if (configuracao == 5)
                    tempoSegundos = Convert.ToInt32(Math.Floor(tempoSegundos / 3600.0) * 3600);
            }

            return tempoSegundos;
        }
        private void RenderTotals(string type)
        {            
            if(type == "attdays" || type == "attdaysperweek")
            {
                // Rounding settings are read from configuration on each call, so a change applies
                // to the next rendered block.
                int arredAusencia = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAusencia);
                int arredExtra = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasExtras);
                int arredAtraso = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAtrasos);
                int arredSaida = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasSaidaAntecipada);
                int arredAfastamento = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasAfastamento);
                int arredNormal = ConfigNamesValues.Get<int>(NameValues.ArredondamentoHorasTrabalhadas);

                // Label/value pairs at 8 columns per row: after the caption row, the 8 pairs fill
                // exactly two rows of four pairs.
                PdfPTable totals = new PdfPTable(8);
                totals.WidthPercentage = 100;
                totals.AddCell(new PdfPCell(new Phrase(Localization.Translate("TotalsTitle"), fntHeader))
                { HorizontalAlignment = Element.ALIGN_LEFT, VerticalAlignment = Element.ALIGN_BOTTOM, Border = 0, Colspan = 8, FixedHeight = 20 });                
                totals.SetWidths(new float[] { 8, 4, 8, 4, 8, 4, 8, 4 });

                totals.AddCell(NewCell(Localization.Translate("TotalDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                // Total days is the number of buffered rows, so it includes days that were neither
                // work nor absent days.
                totals.AddCell(NewCell(Dados.Rows.Count.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Localization.Translate("WorkDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));                
                totals.AddCell(NewCell(TotalWorkDay.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));

                // Only the displayed totals are rounded; the per-day rows keep their exact values.
                int intTrabalhada = this.Arredondar(TotalWorkTime, arredNormal);                
                totals.AddCell(NewCell(Localization.Translate("TotalTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Extender.ToFormatSecond(intTrabalhada, CodeUnity.hour, false), 1, 5, ALL_BORDER, 20, null, null, 1, 1));

                totals.AddCell(NewCell(Localization.Translate("AbsentDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(TotalAbsentDays.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));

                // Absent time is rounded with the absence setting.
                int intAfastamento = this.Arredondar(TotalAbsentTime, arredAusencia);
                totals.AddCell(NewCell(Localization.Translate("AbsentTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Extender.ToFormatSecond(intAfastamento, CodeUnity.hour, false), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                
                int intAtraso = this.Arredondar(TotalLateTime, arredAtraso);                
                totals.AddCell(NewCell(Localization.Translate("LateTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Extender.ToFormatSecond(intAtraso, CodeUnity.hour, false), 1, 5, ALL_BORDER, 20, null, null, 1, 1));

                int intSaida = this.Arredondar(TotalEarlyTime, arredSaida);
                totals.AddCell(NewCell(Localization.Translate("Earlytime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Extender.ToFormatSecond(intSaida, CodeUnity.hour, false), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                
                int intAlem = this.Arredondar(TotalOverTime, arredExtra);
                totals.AddCell(NewCell(Localization.Translate("Overtimes"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
                totals.AddCell(NewCell(Extender.ToFormatSecond(intAlem, CodeUnity.hour, false), 1, 5, ALL_BORDER, 20, null, null, 1, 1));

                this.table.AddCell(new PdfPCell(totals) { Colspan = this.Dados.Columns.Count, Border = 0 });
            }

            // Signatures are added for every type, including those that have no totals section.
            AddSignatures(table, Dados.Columns.Count);
        }
        
        /// <summary>
        /// Writes the buffered block into the current table: the header first, then the rows, then
        /// the totals. The table is then stored in listTables. The lEndCall flag is not consulted
        /// here.
        /// </summary>
        protected override void EndDataBlock(bool lEndCall, string type = "")
        {
            this.RenderHeader(type);
            // The boolean alternates per row (true on even indexes), which drives the alternating
            // row style in RenderRow.
            for (int i = 0; i < Dados.Rows.Count; i++)            
                RenderRow(table, Dados.Rows[i], fntData, (i % 2) == 0, RowHeight, true);
            
            this.RenderTotals(type);

            listTables.Add(table);            
        }
        public byte[] GetReport(string type, DataTable tb, string operatorName, string[] headers)
        {
            try
            {

                // Zero acts as "no user yet", so the first row normally differs and starts the
                // first block.
                long idUserAnt = 0;

                List<string> arrTimes = new List<string>();
                // MinValue marks that no day of punches is pending yet for the dayrecords layout.
                DateTime dataAnt = DateTime.MinValue;
                DateTime dataReg = DateTime.Now;
                
                // The employer document label is the CNPJ translation when the configured document
                // type is 1, and the CPF translation otherwise.
                string strTipoDoc = ConfigNamesValues.Get<string>(NameValues.TraducaoCNPJ);
                if (ConfigNamesValues.Get<int>(NameValues.EmployerDocumentType) != 1)
                    strTipoDoc = ConfigNamesValues.Get<string>(NameValues.TraducaoCPF);
                string strRazao = ConfigNamesValues.Get<string>(NameValues.EmployerName);
                string strNumDoc = ConfigNamesValues.Get<string>(NameValues.EmployerDocumentNumberStr);
                string strEndereco = ConfigNamesValues.Get<string>(NameValues.EmployerAddress);

                // Rows are expected to be grouped by idUser: a block is started whenever the id
                // differs from the previous row's, so the same user split into two groups would
                // get two blocks.
                for (int rowTb = 0; rowTb < tb.Rows.Count; rowTb++)
                {
                    DataRow row = tb.Rows[rowTb];

                    if (type == "dayrecords")
                        dataReg = (DateTime)row["time"];

                    // A change of user id closes the previous block and opens a new one through
                    // NewUserReport.
                    if (idUserAnt != (long)row["idUser"])
                    {
                        idUserAnt = (long)row["idUser"];

                        // The previous user's last day of punches is flushed before NewUserReport,
                        // so it lands in that user's Dados and not in the new one.
                        if (type == "dayrecords" && dataAnt != DateTime.MinValue)
                        {
                            this.AddUserDataDayRecords(dataAnt, arrTimes.ToArray());
                        }

                        DataView dv = new DataView(tb);
                        // Filters the whole input to the current user so the last date of their
                        // range can be found.
                        dv.RowFilter = "idUser=" + idUserAnt;

                        if (type == "dayrecords" || type == "attlogsdetailed")
                        {
                            // Sorting descending puts the latest time at dv[0], which becomes the
                            // end of the date range; the start is taken from the current row, the
                            // user's first in input order.
                            dv.Sort = "time DESC";
                            this.NewUserReport(type, headers, idUserAnt, Util.GetString(row["name"], null), "", "", (DateTime)row["time"],
                                                (DateTime)dv[0]["time"], strRazao, strTipoDoc, strNumDoc, strEndereco);

                            arrTimes.Clear();
                            // Setting dataAnt to this row's time makes the per-row step below
                            // treat it as the same day and simply append its punch.
                            dataAnt = dataReg;
                        }
                        else if (type == "attdays" || type == "attdaysperweek")
                        {
                            // Same range lookup as above, but on the date column, and with name,
                            // CPF and group taken from the attdays columns.
                            dv.Sort = "date DESC";
                            this.NewUserReport(type, headers, idUserAnt, Util.GetString(row["userName"], null), Util.GetString(row["userCpf"], null), Util.GetString(row["groupName"], null), (DateTime)row["date"],
                                                (DateTime)dv[0]["date"], strRazao, strTipoDoc, strNumDoc, strEndereco);

                        }
                    }


                    // Null shift times become empty strings, and null second counts fall back to 0
                    // through Util.GetInt. The trailing comma is removed from the exceptions text.
                    if (type == "attdays" || type == "attdaysperweek")
                        this.AddUserDataAttDays((DateTime)row["date"],
                                                 row.IsNull("dt1Begin") ? "" : ((DateTime)row["dt1Begin"]).ToString("HH:mm"),
                                                 row.IsNull("dt1End") ? "" : ((DateTime)row["dt1End"]).ToString("HH:mm"),
                                                 row.IsNull("dt2Begin") ? "" : ((DateTime)row["dt2Begin"]).ToString("HH:mm"),
                                                 row.IsNull("dt2End") ? "" : ((DateTime)row["dt2End"]).ToString("HH:mm"),
                                                 Util.GetInt(row["attTimeSeconds"], 0),
                                                 Util.GetInt(row["overtimeSeconds"], 0),
                                                 Util.GetInt(row["lateSeconds"], 0),
                                                 Util.GetInt(row["earlySeconds"], 0),
                                                 Util.GetInt(row["absentSeconds"], 0),
                                                 Extender.RemoveLast(Util.GetString(row["exceptions"], null), ","),
                                                 Util.GetInt(row["exceptionSeconds"], 0));

                    // Groups punches by calendar day. For example, rows at day 1 08:00, day 1
                    // 12:00 and day 2 08:05 produce a day 1 row with 2 punches once the day 2 row
                    // arrives, and the day 2 row after the loop.
                    if (type == "dayrecords")
                    {
                        if (dataAnt.Date == dataReg.Date)
                        {
                            arrTimes.Add(dataReg.ToString("HH:mm "));
                        }
                        else
                        {
                            // A new date closes the previous day by writing its collected punches,
                            // then starts a new list with this row's punch.
                            this.AddUserDataDayRecords(dataAnt, arrTimes.ToArray());
                            arrTimes.Clear();
                            arrTimes.Add(dataReg.ToString("HH:mm "));
                            dataAnt = dataReg;
                        }
                    }
                    if (type == "attlogsdetailed")
                    {                        
                        this.AddUserDataAttLogsDetailed(row["department"].ToString(), Util.GetLong(row["idUser"], 0), row["name"].ToString(), (DateTime)row["time"], row["logTypeName"].ToString());
                    }
                }

                // The last day is still pending after the loop, so it is written here.
                if (type == "dayrecords" && dataAnt != DateTime.MinValue)                
                    this.AddUserDataDayRecords(dataAnt, arrTimes.ToArray());                

                // Hands the operator name, the input row count and the type to the base class End,
                // which returns the PDF bytes.
                return this.End(operatorName, tb.Rows.Count, null, type);
            }
            catch (Exception)
            {
                // Any exception during building yields null instead of a byte array, so callers
                // must check for null.
                return null;
            }
        
        }
        public void Dispose()
        {
        }
    }
}
