/*
 * Builds a portrait PDF report that lists each user's daily time marks, one block per user.
 * NewUserReport starts a block: it flushes the previous user's rows, then opens a fresh
 * four-column table with an employer cell and a grey user strip. AddUserData adds one row per date
 * to the DataTable Dados. EndDataBlock then moves those rows into PdfPTable pages, measuring each
 * row by simulated layout and starting a new table with a repeated header when a page fills.
 * Finished tables go into the inherited listTables, and the last block also gets the signatures.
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

using BrileDex.iDSecure.Tools;

using Core = BrileDex.Core;
using db = BrileDex.iDSecure.db;

public class ReportDaily : BrileDex.iDSecure.Tools.PDFbase
{
    /// <summary>
    /// fntHeader styles the column-title row and fntUser styles the user strip; fntData, set in
    /// Init, is inherited and is used for the data rows.
    /// </summary>
    Font fntHeader;
    Font fntUser;

    /// <summary>
    /// The table now being filled. Rows wait in Dados until EndDataBlock copies them here, and
    /// newPage records that the last table overflowed and a fresh one is pending.
    /// </summary>
    PdfPTable table;
    DataTable Dados;
    string[] weekDays;
    bool newPage;

    protected override void Init()
    {
        // Portrait layout; EndDataBlock therefore limits each table by the page height.
        IsPaisagem = false;

        fntHeader = FontFactory.GetFont(FontFactory.HELVETICA, 7f, Font.BOLD);
        fntData   = FontFactory.GetFont(FontFactory.HELVETICA, 9f);
        fntUser   = FontFactory.GetFont(FontFactory.HELVETICA, 10f, Font.BOLD);

        // AddUserData indexes this by (int)DayOfWeek, where 0 is Sunday, so it needs at least
        // seven entries.
        weekDays = GetWeekDays;

        // Creates a table up front so that RenderTitle has somewhere to put the title before any
        // user block exists.
        NewTable();
    }


    public void RenderTitle(DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
    {
        // The title spans all four columns and is followed at once by the column header row.
        table.AddCell(new PdfPCell(MainTitle("pdfReportDaily", dtInicio, dtFim, razaoSocial, tipoDoc, docNumber, endereco)) { Colspan = 4, Border = PdfPCell.NO_BORDER });
        RenderHeader();
    }
    public void NewUserReport(long idUser, string user, string cpf, string depto, DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
    {
        // Dados is null only before the first user, so later calls first flush the previous user's
        // rows and store that user's table.
        if (Dados != null)
        {
            EndDataBlock(false);
        }

        Dados = new DataTable();

        Dados.Columns.Add("Data");
        Dados.Columns.Add("Semana");
        Dados.Columns.Add("times");
        Dados.Columns.Add("QTD");

        // Replaces the current table with one that has a column for each Dados column (four), so
        // the new user's block starts on its own table.
        table = new PdfPTable(Dados.Columns.Count) { WidthPercentage = 100 };
        table.SetWidths(new float[] { 5f, 3f, 8f, 3f});

        // --------------------------------------------------------------------
        //Celula do cabeçalho
        // --------------------------------------------------------------------

        PdfPTable tableEmployer = new PdfPTable(1) { WidthPercentage = 100 };
        tableEmployer.SetWidths(new float[] { 10f });

        AddEmployer(ref tableEmployer, razaoSocial, tipoDoc, docNumber, endereco);

        //Apresenta a celula com as informações do Empregador
        table.AddCell(new PdfPCell(tableEmployer) { Colspan = Dados.Columns.Count, Border = PdfPCell.NO_BORDER });
        
        PdfPTable tableUser = new PdfPTable(3) { WidthPercentage = 100 };
        tableUser.SetWidths(new float[] { 15f, 50f, 40f });

        var cell1 = NewCell(idUser.ToString(), 0, 5, 0, 20f, fntUser, null, Element.ALIGN_CENTER, Element.ALIGN_CENTER);
        var cell2 = NewCell(user, 0, 5, 0, 20f, fntUser, null, Element.ALIGN_CENTER, Element.ALIGN_CENTER);
        var cell3 = NewCell(depto, 0, 5, 0, 20f, fntUser, null, Element.ALIGN_CENTER, Element.ALIGN_CENTER);

        tableUser.AddCell(cell1);
        tableUser.AddCell(cell2);
        tableUser.AddCell(cell3);
        
        table.AddCell(new PdfPCell(tableUser) { Colspan = Dados.Columns.Count, BackgroundColor = BaseColor.LightGray});
    }
    public void AddUserData(DateTime data, params string[] times)
    {
        string tmps = "";
        for (int i = 0; i < times.Length; i++)
        {
            tmps += times[i] + " ";
        }
        // Joins the marks with a trailing space and stores their count, so the marks 08:00 and
        // 12:00 become "08:00 12:00 " with QTD 2.
        Dados.Rows.Add(data.ToString(Core.Resources.Localization.Translate("DateTimeFormat")), weekDays[(int)data.DayOfWeek], tmps, times.Length);
    }

    private void RenderHeader()
    {
        RenderTitle(table, fntHeader, new string[] { Core.Resources.Localization.Translate("Data"), Core.Resources.Localization.Translate("Week"), Core.Resources.Localization.Translate("Marcacoes"), Core.Resources.Localization.Translate("QTD") });
    }

    protected override void EndDataBlock(bool lEndCall, string type = "")
    {
        // Raised when no user block has been opened with NewUserReport.
        if (Dados == null)
            throw new db.DALException("Não há registros na tabela");
        int[]  ColAligment = new int[] { Element.ALIGN_CENTER, Element.ALIGN_CENTER, Element.ALIGN_LEFT, Element.ALIGN_CENTER };
        // Tables taller than the page height minus 60 points are split.
        float Height = document.PageSize.Height - 60f;


        ColumnText ct = Simulate(table, IsPaisagem);

        for (int i = 0; i < Dados.Rows.Count; i++)
        {
            if (newPage)
            {
                ct = Simulate(table, IsPaisagem);
                newPage = false;

                RenderHeader();
            }
            // Passes whether the row index is even, along with the per-column alignments.
            RenderRow(table, Dados.Rows[i], fntData, i % 2 == 0, RowHeight, true, ColAligment);

            // Simulated layout (Go(true)) updates table.TotalHeight without writing anything to
            // the document.
            ct.Go(true);

            if (Height < table.TotalHeight)
            {
                // Takes the overflowing row back out and steps i back, so the same row is placed
                // again on the next table after a fresh header.
                table.Rows.RemoveAt(table.Rows.Count - 1);
                i--;

                listTables.Add(table);

                newPage = true;

                NewTable();
            }
        }

        // On the final call, a table that NewTable has just replaced would be empty, so it is
        // skipped rather than emitted as a blank page.
        if (lEndCall)
        {
            // Se ao final a nova página sair em branco
            if (!newPage)
            {
                AddSignatures(table, Dados.Columns.Count);

                listTables.Add(table);
            }

            // Clears the table so that nothing further is appended after the final block.
            table = null;
        }
        else if (!newPage)
            listTables.Add(table);   // bloco do usuário anterior
    }

    void NewTable()
    {
        // Continuation table used after a page break. Its widths are 7:4:40:4, where NewUserReport
        // uses 5:3:8:3.
        table = new PdfPTable(4);
        table.WidthPercentage = 100;

        table.SetWidths(new float[] { 7f, 4f, 40f, 4f});
    }
}
}
