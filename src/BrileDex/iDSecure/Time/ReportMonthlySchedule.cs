/*
 * Builds a per-user PDF time-sheet report with one row per day, a totals block and signatures, in
 * monthly or weekly form. Each user block opens with NewUserReport, which closes any previous
 * block and resets the state the class shares: the row table Dados, the PDF table and the running
 * totals. AddUserData then appends day rows and adds to those totals. EndDataBlock renders the
 * header, the rows, the totals and the signatures into the table and adds it to listTables. The
 * last user's block is written only when EndDataBlock is called from outside NewUserReport.
 */
using System;
using System.Data;
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace BrileDex.iDSecure.Time
{
    public class ReportMonthlySchedule : PDFbase
    {
        /// <summary>
        /// Bold 7-point font for the column headings and the total labels.
        /// </summary>
        private Font fntHeader;
        /// <summary>
        /// Only picks the title's translation key; rows and totals are built the same way either
        /// way.
        /// </summary>
        private bool weekly;
        public ReportMonthlySchedule(bool weekly = false)
        {
            this.weekly = weekly;
        }
        /// <summary>
        /// Inicializa as variáveis de fontes, paisagem e dias da semana
        /// </summary>
        protected override void Init()
        {
            IsPaisagem = false;
            fntHeader = FontFactory.GetFont("Helvetica", 7, Font.BOLD);
            fntData = FontFactory.GetFont("Helvetica", 9);
            // Indexed by (int)DayOfWeek, where Sunday is 0, so the order must start with the
            // Sunday key and end with Saturday.
            weekDays = new string[] { Localization.Translate("dom"), Localization.Translate("seg"), Localization.Translate("ter"), Localization.Translate("qua"), Localization.Translate("qui"), Localization.Translate("sex"), Localization.Translate("sab") };
        }
        private PdfPTable table;
        private DataTable Dados;
        private string[] weekDays;
        /// <summary>
        /// Totals for the current user only: NewUserReport zeroes them, AddUserData adds to them
        /// and RenderTotals reads them. The time totals use the same unit as the row values given
        /// to ToFormatSecond.
        /// </summary>
        private int TotalWorkDay, TotalWorkTime, TotalAbsentDays, TotalAbsentTime, TotalLateTime, TotalEarlyTime, TotalOverTime;

        /// <summary>
        /// Starts a new user block and adds the employer, title and info rows to a fresh table,
        /// each nested table spanning all 13 columns.
        /// </summary>
        public void NewUserReport(long idUser, string user, string cpf, string depto, DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
        {
            // On the first call Dados is null, so nothing is written; on later calls the previous
            // user's table is finished here, before its rows and totals are reset below.
            if (Dados != null)
                EndDataBlock(false);

            // Must run after the flush above, because RenderTotals reads these fields for the
            // previous user.
            TotalWorkDay = TotalWorkTime = TotalAbsentDays = TotalAbsentTime = TotalLateTime = TotalEarlyTime = TotalOverTime = 0;

            // The 13 columns set the PdfPTable column count and every full-width Colspan, and
            // their order must match the values given in AddUserData.
            Dados = new DataTable();
            Dados.Columns.Add("Data");
            Dados.Columns.Add("Semana");
            Dados.Columns.Add("E1");
            Dados.Columns.Add("S1");
            Dados.Columns.Add("E2");
            Dados.Columns.Add("S2");
            Dados.Columns.Add("Working");
            Dados.Columns.Add("Overtime");
            Dados.Columns.Add("Late");
            Dados.Columns.Add("Early");
            Dados.Columns.Add("Absence");
            Dados.Columns.Add("Type");
            Dados.Columns.Add("Time");
            table = new PdfPTable(Dados.Columns.Count);
            table.WidthPercentage = 100;
            // Thirteen relative widths, one per column; a new column needs a new width here as
            // well.
            table.SetWidths(new float[] { 7f, 4, 4f, 4f, 4f, 4f, 5f, 5f, 5f, 5f, 5f, 8f, 4f });

            PdfPTable empresa = new PdfPTable(1);
            empresa.WidthPercentage = 100;
            empresa.SetWidths(new float[] { 10f });

            AddEmployer(ref empresa, razaoSocial, tipoDoc, docNumber, endereco);
            table.AddCell(new PdfPCell(empresa) { Colspan = Dados.Columns.Count, Border = 0 });

            PdfPTable titulo = new PdfPTable(6);
            titulo.WidthPercentage = 100;
            titulo.SetWidths(new float[] { 10f, 20f, 15f, 50f, 40f, 40f });

            var header = Localization.Translate("pdfScheduleMonthly");
            if (weekly == true)
                header = Localization.Translate("RelatorioResumoSemanal");

            // Alignment 1 centres the title, and border 2 keeps only a bottom rule under it.
            titulo.AddCell(new PdfPCell(new Phrase(header, fntTitle)) { HorizontalAlignment = 1, Colspan = 6, Border = 2, FixedHeight = 30 });
            table.AddCell(new PdfPCell(titulo) { Colspan = Dados.Columns.Count, Border = 0 });

            PdfPTable info = new PdfPTable(3);
            info.WidthPercentage = 100;
            info.SetWidths(new float[] { 10, 30f, 10f });
            info.AddCell(NewCell(Localization.Translate("id") + ": " + idUser.ToString(), 0, 5, 0, 20, null, null, 1, 1));
            info.AddCell(NewCell(user + " " + Localization.Translate("TraducaoCPF") + ": " + cpf + " - " + depto, 0, 5, 0, 20, null, null, 1, 1));
            info.AddCell(NewCell(Localization.TranslateArgs("pdfDateRange", dtInicio, dtFim), 2, 5, 0, 20, null, null, 1, 1));
            table.AddCell(new PdfPCell(info) { Colspan = Dados.Columns.Count, Border = 0 });
        }
        /// <summary>
        /// Adds one day row and updates the totals; NewUserReport must be called first, since Dados
        /// is null until then. A day with worktime 28800 counts as a work day even if absence is
        /// 3600, but that 3600 is still added to TotalAbsentTime. A day with worktime 0 and absence
        /// 3600 counts as an absent day. A day with both at 0 changes neither day count but is
        /// still counted in TotalDays.
        /// </summary>
        public void AddUserData(DateTime data, string in1, string out1, string in2, string out2, int worktime, int overtime, int late, int early, int absence, string exTypes, int exTimes)
        {
            // The 13 values follow the column order; the date uses the translated DateTimeFormat
            // pattern, and the weekday comes from weekDays.
            Dados.Rows.Add(data.ToString(Localization.Translate("DateTimeFormat")), weekDays[(int)data.DayOfWeek], in1, out1, in2, out2, worktime.ToFormatSecond(CodeUnity.hour), overtime.ToFormatSecond(CodeUnity.hour), late.ToFormatSecond(CodeUnity.hour), early.ToFormatSecond(CodeUnity.hour), absence.ToFormatSecond(CodeUnity.hour), exTypes, exTimes.ToFormatSecond(CodeUnity.hour));

            if (worktime > 0)
            {
                TotalWorkDay++;
                TotalWorkTime += worktime;
            }
            else if (absence > 0)
                TotalAbsentDays++;

            TotalAbsentTime += absence;
            TotalLateTime += late;
            TotalEarlyTime += early;
            TotalOverTime += overtime;
        }

        /// <summary>
        /// The first header row covers 2+2+2+5+2 = 13 columns, with Data and Week spanning two
        /// rows. RenderTitle then fills the remaining 11 slots of the second row with the In/Out
        /// and total subheadings.
        /// </summary>
        private void RenderHeader()
        {
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Data"), fntHeader)) { Rowspan = 2, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Week"), fntHeader)) { Rowspan = 2, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Turno") + " 1", fntHeader)) { Colspan = 2, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Turno") + " 2", fntHeader)) { Colspan = 2, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Totais"), fntHeader)) { Colspan = 5, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            table.AddCell(new PdfPCell(new Phrase(Localization.Translate("Afastamento"), fntHeader)) { Colspan = 2, BackgroundColor = BaseColor.LightGray, HorizontalAlignment = 1, VerticalAlignment = 5 });
            RenderTitle(table, fntHeader, Localization.Translate("In"), Localization.Translate("Out"), Localization.Translate("In"), Localization.Translate("Out"), Localization.Translate("Working"), Localization.Translate("overtime"), Localization.Translate("late"), Localization.Translate("early"), Localization.Translate("Absence"), Localization.Translate("Type"), Localization.Translate("time"));
        }
        /// <summary>
        /// Closes the current user block. It throws DALException if NewUserReport was never called.
        /// The header is added here, so it follows the info rows placed by NewUserReport.
        /// </summary>
        protected override void EndDataBlock(bool lEndCall, string type = "")
        {
            if (Dados == null)
                throw new DALException("Não há registros na tabela");
            RenderHeader();
            // The boolean passed to RenderRow alternates, starting with true for the first row (r
            // = 0, 2, 4…).
            for (int r = 0; r < Dados.Rows.Count; r++)
                RenderRow(table, Dados.Rows[r], fntData, (r % 2) == 0, RowHeight, true);

            RenderTotals();
            listTables.Add(table);
        }

        /// <summary>
        /// Builds an eight-column label/value table: a full-width heading, then eight pairs, which
        /// make two rows of four pairs. TotalDays is the number of rows in Dados, so it includes
        /// days with neither work nor absence.
        /// </summary>
        private void RenderTotals()
        {
            PdfPTable table2 = new PdfPTable(8);
            table2.WidthPercentage = 100;
            PdfPTable empresa = table2;
            empresa.AddCell(new PdfPCell(new Phrase(@"Totais", fntHeader)) { HorizontalAlignment = 0, VerticalAlignment = 6, Colspan = 8, Border = 0, FixedHeight = 20 });
            // Widths alternate between a wide label (8) and a narrow value (4).
            table2.SetWidths(new float[] { 8f, 4, 8f, 4f, 8f, 4f, 8f, 4f });
            table2.AddCell(NewCell(Localization.Translate("TotalDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Dados.Rows.Count.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("WorkDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalWorkDay.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("TotalTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalWorkTime.ToFormatSecond(CodeUnity.hour), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("AbsentDays"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalAbsentDays.ToString(), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("AbsentTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalAbsentTime.ToFormatSecond(CodeUnity.hour), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("LateTime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalLateTime.ToFormatSecond(CodeUnity.hour), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("Earlytime"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalEarlyTime.ToFormatSecond(CodeUnity.hour), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(Localization.Translate("Overtimes"), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            table2.AddCell(NewCell(TotalOverTime.ToFormatSecond(CodeUnity.hour), 1, 5, ALL_BORDER, 20, null, null, 1, 1));
            // The totals table is nested inside the user table across all columns, followed by the
            // signatures, so both are added to listTables with it.
            table.AddCell(new PdfPCell(table2) { Colspan = Dados.Columns.Count, Border = 0 });
            AddSignatures(table, Dados.Columns.Count);
        }
    }
}
