/*
 * Builds a landscape PDF summary of per-user attendance totals, grouped by department.
 * NewDepartament closes the previous department's block, resets the department sums and opens a
 * new DataTable under a grey department heading. AddUserTotal adds one formatted row and adds its
 * raw numbers to the department sums. EndDataBlock moves the rows into page-sized PdfPTables, then
 * RenderTotals appends a subtotal row and folds the department sums into the grand totals, which
 * appear only on the final call. Init must run first, because it sets the fonts, clears the grand
 * totals and creates the first table.
 */
namespace BrileDex.iDSecure.Time
{
using System;
using System.Data;
using System.Xml.Serialization;
using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml;

using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;

using Core = BrileDex.Core;
using db = BrileDex.iDSecure.db;

public class ReportTotalUser : BrileDex.iDSecure.Tools.PDFbase
{
    /// <summary>
    /// fntHeader styles the column titles, fntDepto the department heading, and the inherited
    /// fntData the data rows.
    /// </summary>
    Font fntHeader;
    Font fntDepto;

    PdfPTable table;

    DataTable Dados;

    bool newPage;

    protected override void Init()
    {
        // Landscape layout; EndDataBlock therefore measures against the page width.
        IsPaisagem = true;

        fntHeader = FontFactory.GetFont(FontFactory.HELVETICA, 7f, Font.BOLD);
        fntData = FontFactory.GetFont(FontFactory.HELVETICA, 9f);
        fntDepto = FontFactory.GetFont(FontFactory.HELVETICA, 10f, Font.BOLD);

        // The grand totals are cleared only here, so they accumulate across every department in
        // one report.
        GeralDay =
        GeralWorkDay =
        GeralWorkTime =
        GeralAbsentDays =
        GeralAbsentTime =
        GeralLateTime =
        GeralEarlyTime =
        GeralOverTime = 0;

        NewTable();
    }
    public void RenderTitle(DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
    {
        // The title cell uses a column span of 12 and is followed by the column header row.
        table.AddCell(new PdfPCell(MainTitle("pdfUsersReport", dtInicio, dtFim, razaoSocial, tipoDoc, docNumber, endereco)) { Colspan = 12, Border = 0});
        RenderHeader();
    }


    public void NewDepartament(string cDepto)
    {
        // Dados is null only before the first department, so later calls first close the previous
        // department, which also writes its subtotal row.
        if (Dados != null)
        {
            EndDataBlock(false);
        }
        
        // Resets the department sums after the previous block's subtotal has been rendered and
        // added to the grand totals, so that each SubTotal row covers a single department.
        TotalDay =
        TotalWorkDay =
        TotalWorkTime =
        TotalAbsentDays =
        TotalAbsentTime =
        TotalLateTime =
        TotalEarlyTime =
        TotalOverTime = 0;

        Dados = new DataTable();
        Dados.Columns.Add("User");
        Dados.Columns.Add("ID");
        Dados.Columns.Add("DiasTotal");
        Dados.Columns.Add("WorkDays");
        Dados.Columns.Add("AbsentDays");
        Dados.Columns.Add("late");
        Dados.Columns.Add("early");
        Dados.Columns.Add("overtime");
        Dados.Columns.Add("Absence");
        Dados.Columns.Add("Working");

        var deptname = NewCell(cDepto, 0, 5, 0, 20f, fntDepto, null, Element.ALIGN_CENTER, Element.ALIGN_CENTER);
        
        PdfPTable tableDepartament = new PdfPTable(1) { WidthPercentage = 100 };
        tableDepartament.AddCell(deptname);
        
        // The heading spans the ten Dados columns of the current table.
        table.AddCell(new PdfPCell(tableDepartament) { Colspan = Dados.Columns.Count, BackgroundColor = BaseColor.LightGray});
    }
    public void AddUserTotal(long idUser, string user, int NumDay, int totalWork, int totalFalta, int totalLate, int totalEarly, int totalOvertime, int totalAbsence, int totalWorktime)
    {
        // Day counts go into the row as plain numbers and the five time values go through
        // Extender.ToFormatSecond. The sums below keep the raw ints, and they are formatted only
        // when the totals are rendered.
        Dados.Rows.Add(
            user,
            idUser,
            NumDay,
            totalWork,
            totalFalta,
            Extender.ToFormatSecond(totalLate, CodeUnity.hour, true),
            Extender.ToFormatSecond(totalEarly, CodeUnity.hour, true),
            Extender.ToFormatSecond(totalOvertime, CodeUnity.hour, true),
            Extender.ToFormatSecond(totalAbsence, CodeUnity.hour, true),
            Extender.ToFormatSecond(totalWorktime, CodeUnity.hour, true));

        // Example: users with NumDay 20 and 22 in one department give TotalDay 42, and that is the
        // value RenderTotals shows on the SubTotal row.
        TotalDay += NumDay;
        TotalWorkDay += totalWork;
        TotalAbsentDays += totalFalta;
        TotalLateTime += totalLate;
        TotalEarlyTime += totalEarly;
        TotalOverTime += totalOvertime;
        TotalAbsentTime += totalAbsence;
        TotalWorkTime += totalWorktime;
    }

    private void RenderHeader()
    {
        RenderTitle(table, fntHeader, new string[]
        {
            Core.Resources.Localization.Translate("user"),
            Core.Resources.Localization.Translate("id"),
            Core.Resources.Localization.Translate("DiasTotal"),
            Core.Resources.Localization.Translate("WorkDays"),
            Core.Resources.Localization.Translate("AbsentDays"),
            Core.Resources.Localization.Translate("late"),
            Core.Resources.Localization.Translate("early"),
            Core.Resources.Localization.Translate("overtime"),
            Core.Resources.Localization.Translate("Absence"),
            Core.Resources.Localization.Translate("Working")
        });
    }

    /// <summary>
    /// Per-department sums, filled by AddUserTotal and reset by NewDepartament.
    /// </summary>
    int TotalDay;
    int TotalWorkDay;
    int TotalWorkTime;
    int TotalAbsentDays;
    int TotalAbsentTime;
    int TotalLateTime;
    int TotalEarlyTime;
    int TotalOverTime;

    /// <summary>
    /// Report-wide sums; RenderTotals adds each department's values into these.
    /// </summary>
    int GeralDay;
    int GeralWorkDay;
    int GeralWorkTime;
    int GeralAbsentDays;
    int GeralAbsentTime;
    int GeralLateTime;
    int GeralEarlyTime;
    int GeralOverTime;

    private void RenderTotals(bool lEndCall)
    {
        // Subtotal row of ten cells matching the data columns, with the ID column left empty.
        table.AddCell(NewCell(Core.Resources.Localization.Translate("SubTotal"), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_RIGHT, Element.ALIGN_CENTER));
        table.AddCell(NewCell(string.Empty,                      1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(TotalDay.ToString(),               1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(TotalWorkDay.ToString(),           1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(TotalAbsentDays.ToString(),        1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(Extender.ToFormatSecond(TotalLateTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(Extender.ToFormatSecond(TotalEarlyTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(Extender.ToFormatSecond(TotalOverTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(Extender.ToFormatSecond(TotalAbsentTime, CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        table.AddCell(NewCell(Extender.ToFormatSecond(TotalWorkTime,   CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));

        // Folds this department into the grand totals. With two departments whose TotalDay values
        // are 42 and 30, GeralDay becomes 72.
        GeralDay += TotalDay;
        GeralWorkDay += TotalWorkDay;
        GeralWorkTime += TotalWorkTime;
        GeralAbsentDays += TotalAbsentDays;
        GeralAbsentTime += TotalAbsentTime;
        GeralLateTime += TotalLateTime;
        GeralEarlyTime += TotalEarlyTime;
        GeralOverTime += TotalOverTime;

        // The grand-total row is written only after the last department, which is when lEndCall is
        // true.
        if (lEndCall)
        {
            table.AddCell(NewCell(Core.Resources.Localization.Translate("Totais"), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_RIGHT, Element.ALIGN_CENTER));
            table.AddCell(NewCell(string.Empty,                      1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(GeralDay.ToString(),               1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(GeralWorkDay.ToString(),           1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(GeralAbsentDays.ToString(),        1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(Extender.ToFormatSecond(GeralLateTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(Extender.ToFormatSecond(GeralEarlyTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(Extender.ToFormatSecond(GeralOverTime,  CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(Extender.ToFormatSecond(GeralAbsentTime, CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
            table.AddCell(NewCell(Extender.ToFormatSecond(GeralWorkTime,   CodeUnity.hour, true), 1, 5, ALL_BORDER, 20f, null, BaseColor.LightGray, Element.ALIGN_CENTER, Element.ALIGN_CENTER));
        }

        // Signatures follow every department's totals, not only the last one.
        AddSignatures(table, 12);
    }

    protected override void EndDataBlock(bool lEndCall, string type = "")
    {
        // Raised when no department has been opened with NewDepartament.
        if (Dados == null)
            throw new DALException("Não há registros na tabela");
        // Because the layout is landscape, tables taller than the page width minus 60 points are
        // split.
        float Height = document.PageSize.Width - 60f;


        ColumnText ct = Simulate(table, IsPaisagem);

        for (int i = 0; i < Dados.Rows.Count; i++)
        {
            if (newPage)
            {
                ct = Simulate(table, IsPaisagem);
                newPage = false;

                RenderHeader();
            }
            // Passes whether the row index is even; no per-column alignment is given, unlike the
            // daily report.
            RenderRow(table, Dados.Rows[i], fntData, i % 2 == 0, RowHeight, true);

            // Simulated layout (Go(true)) only measures the table, so that TotalHeight can be
            // checked against the limit.
            ct.Go(true);

            if (Height < table.TotalHeight)
            {
                // Removes the row that overflowed and steps i back, so that row is placed again on
                // the next table after a fresh header.
                table.Rows.RemoveAt(table.Rows.Count - 1);
                i--;

                listTables.Add(table);

                newPage = true;

                NewTable();
            }
        }
        // The totals and signatures go into whichever table is current after the rows have been
        // placed.
        RenderTotals(lEndCall);

        // When lEndCall is false the table is not stored here; it stays current, so the next
        // department's heading and rows continue in it.
        if (lEndCall)
        {
            // Se ao final a nova página sair em branco
            if (!newPage)
            {
                // Skipped when a page break has just replaced the table.
                listTables.Add(table);
            }


            table = null;
        }
    }

    void NewTable()
    {
        // Ten columns, one for each Dados column; the user name column is twice as wide as each of
        // the others.
        table = new PdfPTable(10);
        table.WidthPercentage = 100;


        table.SetWidths(new float[] { 10f, 5f, 5f, 5f, 5f, 5f, 5f, 5f, 5f, 5f });

    }
}
}
