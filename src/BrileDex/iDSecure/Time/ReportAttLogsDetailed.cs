/*
 * Builds a single-table PDF listing of attendance log entries, with one row per entry showing
 * department, user, time and log type. Init creates the first table and a five-column DataTable
 * buffer, and RenderTitle writes the main title and column header into that table. AddUserData
 * only buffers rows. EndDataBlock lays the rows out, and whenever the table grows past the page
 * height it stores the table and starts a new one with the header repeated.
 */
using System;
using System.Data;

using BrileDex.Core.Resources;
using iTextSharp.text;
using iTextSharp.text.pdf;
using BrileDex.iDSecure.db;

namespace BrileDex.iDSecure.Time
{
    public class ReportAttLogsDetailed : Tools.PDFbase
    {
        private Font fntHeader;
        private Font fntDepto;

        private PdfPTable table;
        private DataTable Dados;                
        /// <summary>
        /// Set when a table was closed for overflow, so the next row starts a fresh table, with its
        /// own simulation context and header.
        /// </summary>
        private bool newPage;

        /// <summary>
        /// Column count shared by the PDF tables, the title span and the widths array.
        /// </summary>
        private int qtdeColunas = 5;

        protected override void Init()
        {
            IsPaisagem = false;
            fntHeader = FontFactory.GetFont(BaseFont.HELVETICA, 7, Font.BOLD);
            fntData = FontFactory.GetFont(BaseFont.HELVETICA, 9);
            fntDepto = FontFactory.GetFont(BaseFont.HELVETICA, 10, Font.BOLD);

            NewTable();            
            Dados = new DataTable();
            this.Dados.Columns.Add("department");
            this.Dados.Columns.Add("userId");
            this.Dados.Columns.Add("userName");
            this.Dados.Columns.Add("time");
            this.Dados.Columns.Add("logTypeName");                
        }

        public void RenderTitle(DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
        {
            table.AddCell(new PdfPCell(MainTitle("pdfAttLogsDetailed", dtInicio, dtFim, razaoSocial, tipoDoc, docNumber, endereco)) { Colspan = qtdeColunas, Border = 0 });
            RenderHeader();
        }
        public void AddUserData(string dep, long userId, string userName, DateTime time, string logTypeName)
        {                        
            // The time is stored as text, using the localized full date-time format and invariant
            // culture.
            Dados.Rows.Add(new object[] { dep, userId, userName, time.ToString(Localization.TranslateArgs("DateTimeFormatFull"), System.Globalization.CultureInfo.InvariantCulture), logTypeName});
        }        
        private void RenderHeader()
        {            
            RenderTitle(table, fntHeader, Localization.Translate("Department"), Localization.Translate("UserId"),
                                          Localization.Translate("UserName"), Localization.Translate("DateTime"),
                                          Localization.Translate("LogTypeName"));            
        }
        protected override void EndDataBlock(bool lEndCall, string type = "")
        {            
            // Usable page height: the page size minus a 60-point margin.
            float pageHeight = document.PageSize.Height - 60;
            var columnText = Simulate(table, IsPaisagem);

            for (int i = 0; i < Dados.Rows.Count; i++)
            {                
                if (newPage)
                {
                    columnText = Simulate(table, IsPaisagem);                    
                    newPage = false;
                    RenderHeader();
                }

                RenderRow(table, Dados.Rows[i], fntData, (i % 2) == 0, RowHeight, true);
                // Lays the table out in simulation mode after each added row, so that
                // table.TotalHeight can be compared with the page height.
                columnText.Go(true);

                if (pageHeight < table.TotalHeight)
                {
                    // The row that overflowed is removed, and i is decremented so the same row is
                    // rendered again as the first data row of the next table.
                    table.Rows.RemoveAt(table.Rows.Count - 1);
                    i--;

                    listTables.Add(table);                    
                    newPage = true;                    
                    NewTable();
                }
            }
            
            // On the final call the current table is stored unless a break has just left it empty,
            // and table is cleared afterwards.
            if (lEndCall)
            {                
                if (!newPage)
                    listTables.Add(table);

                table = null;
            }

        }

        private void NewTable()
        {
            table = new PdfPTable(qtdeColunas);
            table.WidthPercentage = 100;
            table.SetWidths(new float[] { 10, 5, 10, 10, 10});
        }
    }
}
