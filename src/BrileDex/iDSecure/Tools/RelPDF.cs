/*
 * Builds a PDF report in two phases. The Write methods and SetHeader lay out iTextSharp tables and
 * append them to lstTabelas. While doing so they track the running page height abs_h and queue a
 * page header whenever content would overflow, counting pages in nTotalPaginas. End then replays
 * the queue into the document, so every page can show "page n of N". The expected order is:
 * construct with a file path, call SetHeader before any call that can break a page, call
 * WriteHeaderList, WriteTable and WriteAssinatura as needed, then call End once.
 */
using iTextSharp.text.pdf;
using iTextSharp.text;
using System;
using System.Data;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;

namespace BrileDex.iDSecure.Tools
{
    public class RelPDF
    {
        /// <summary>
        /// The same margin is used on all four sides, so subtracting top and bottom margins equals
        /// subtracting left and right.
        /// </summary>
        private const int Margin = 20;
        /// <summary>
        /// Usable height in points for the current orientation, set by WriteTable. Before the first
        /// WriteTable it is still 0.
        /// </summary>
        private float limitePagina;
        /// <summary>
        /// Incremented only by PrintHeaders and read by End for the page footer, so every page must
        /// begin through PrintHeaders.
        /// </summary>
        private int nTotalPaginas;
        /// <summary>
        /// Height of content queued on the current page. PrintHeaders resets it to header_size.
        /// </summary>
        private float abs_h;
        /// <summary>
        /// Height of ptbHeader measured in SetHeader, which is the starting height of every page.
        /// </summary>
        private float header_size;
        /// <summary>
        /// Width that tables are locked to: A4 width minus margins in portrait, or A4 height minus
        /// margins in landscape.
        /// </summary>
        private float pWidth;
        private Document document;
        private PdfPTable ptbHeader;

        /// <summary>
        /// One queued table plus how End places it. IsNewPage opens a page before the table and
        /// IsPaisagem picks landscape for that page. IsAssinatura pins the table to the page bottom
        /// instead of flowing it. End reads IsPaisagem.Value only for IsNewPage entries, which
        /// PrintHeaders always sets.
        /// </summary>
        private struct Config
        {
            public PdfPTable tbl;
            public bool IsNewPage;
            public bool? IsPaisagem;
            public bool IsAssinatura;

            public Config(PdfPTable _tbl, bool _IsNewPage, bool? _IsPaisagem, bool _IsAssinatura)
            {
                tbl = _tbl;
                IsNewPage = _IsNewPage;
                IsPaisagem = _IsPaisagem;
                IsAssinatura = _IsAssinatura;
            }
        }

        /// <summary>
        /// Output order of the whole report; End adds the entries in list order.
        /// </summary>
        private List<Config> lstTabelas;
        private float[] fHeader;
        private float[] fSizes;

        private Font fntBig;
        private Font fntTitle;
        private Font fntBold;
        private Font fntHeader;
        private Font fntData;
        private Font fntOBS;
        private Font fntPagina;
        /// <summary>
        /// Scale factor applied by CalculateWordWidth when the widths total 80 or less.
        /// </summary>
        private float fator = 1.4f;
        private PdfWriter writer;
        private RelPDF()
        {
            document = new Document();
            document.SetMargins(Margin, Margin, Margin, Margin);

            fntBig = FontFactory.GetFont("Helvetica", 11, Font.BOLD, BaseColor.Gray);
            fntTitle = FontFactory.GetFont("Helvetica", 14, Font.BOLD, BaseColor.Gray);
            fntHeader = FontFactory.GetFont("Helvetica", 8, Font.BOLD);
            fntBold = FontFactory.GetFont("Helvetica", 9, Font.BOLD);
            fntData = FontFactory.GetFont("Helvetica", 9);
            fntOBS = FontFactory.GetFont("Helvetica", 8, Font.ITALIC, BaseColor.Red);
            fntPagina = FontFactory.GetFont("Helvetica", 7);

            lstTabelas = new List<Config>();
        }

        /// <summary>
        /// The writer must exist before any layout call, because every height measurement uses
        /// writer.DirectContent. FileMode.Create overwrites an existing file.
        /// </summary>
        public RelPDF(string cFile) : this()
        {
            writer = PdfWriter.GetInstance(document, new System.IO.FileStream(cFile, System.IO.FileMode.Create));
            document.Open();
        }

        public RelPDF(HttpContent context, string cFile, bool lDownload) : this()
        {
        }

        /// <summary>
        /// Queues a one-row table of gray column-name cells and adds its height to abs_h. With size
        /// given, the columns take those proportions; otherwise all columns are equal.
        /// </summary>
        void WriteColumnsNames(DataColumnCollection colunas, float[] size)
        {
            PdfPTable tbl;
            if (size != null)
            {
                tbl = new PdfPTable(size);
            }
            else
            {
                tbl = new PdfPTable(colunas.Count);
            }
            tbl.SetTotalWidth(size);
            tbl.WidthPercentage = 100;
            for (int i = 0; i < colunas.Count; i++)
            {
                PdfPCell c = new PdfPCell(new Phrase(colunas[i].ColumnName, fntHeader));
                c.BackgroundColor = BaseColor.Gray;
                tbl.AddCell(c);
            }
            abs_h += TotalRowHeights(document, writer.DirectContent, tbl);
            lstTabelas.Add(new Config(tbl, false, null, false));
        }

        /// <summary>
        /// Queues a label/value block built by HeaderList, optionally preceded by a borderless
        /// spacer cell of marginTop points. Returns an empty string on success or the exception
        /// message.
        /// </summary>
        public string WriteHeaderList(DataTable tb, float[] fSizes, int[] iBold, int[] iSpan, float marginTop, bool IsPaisagem, float nQTD)
        {
            try
            {
                PdfPTable tbl = HeaderList(tb, fSizes, iBold, iSpan);
                // True when abs_h is already within nQTD points of the page limit. Before any
                // WriteTable, limitePagina is 0, so any non-negative nQTD makes this true. The
                // break is acted on only when marginTop is positive.
                bool bPula = abs_h >= limitePagina - nQTD;
                float tamanho_base = IsPaisagem ? (float)(PageSize.A4.Height - document.TopMargin - document.BottomMargin) : (float)(PageSize.A4.Width - document.LeftMargin - document.RightMargin);
                this.pWidth = IsPaisagem ? (PageSize.A4.Height - document.TopMargin - document.BottomMargin) : (PageSize.A4.Width - document.LeftMargin - document.RightMargin);
                if (marginTop > 0)
                {
                    PdfPTable tbl2 = new PdfPTable(1);
                    tbl2.SetTotalWidth(new float[] { tamanho_base });
                    tbl2.WidthPercentage = 100;
                    PdfPCell c = new PdfPCell();
                    c.PaddingTop = marginTop;
                    c.Border = PdfPCell.NO_BORDER;
                    tbl2.AddCell(c);
                    if (bPula)
                    {
                        PrintHeaders(IsPaisagem);
                        // The block is rebuilt after the new header so that its height is added
                        // again to the fresh page's abs_h.
                        tbl = HeaderList(tb, fSizes, iBold, iSpan);
                    }
                    abs_h += TotalRowHeights(document, writer.DirectContent, tbl2);
                    lstTabelas.Add(new Config(tbl2, false, IsPaisagem, false));
                }
                lstTabelas.Add(new Config(tbl, false, IsPaisagem, false));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Lays tb out as borderless light-gray cells numbered by the counter cBold, which runs
        /// across all rows and counts cells created, not columns. iBold lists the cell numbers to
        /// print bold (by default only number 1). iSpan holds pairs of cell number and span. Only
        /// the next unused entry of each list is checked, so both must be ascending. The table
        /// height is also added to abs_h, including when SetHeader calls this.
        /// </summary>
        private PdfPTable HeaderList(DataTable tb, float[] fSizes, int[] iBold = null, int[] iSpan = null)
        {
            PdfPTable tbl = new PdfPTable(fSizes);
            tbl.SetTotalWidth(fSizes);
            tbl.WidthPercentage = 100;

            int i = 0, j = 0, x = j, cBold = j;
            PdfPCell c;
            if (iBold == null) iBold = new int[] { 1 };
            if (iSpan == null) iSpan = new int[0];
            for (int k = 0; k < tb.Rows.Count; k++)
            {
                for (j = 0; j < tb.Columns.Count; j++)
                {
                    if (x < iBold.Length && iBold[x] == cBold)
                    {
                        x++;
                        c = new PdfPCell(new Phrase(tb.Rows[k][j].ToString(), fntBold));
                    }
                    else
                        c = new PdfPCell(new Phrase(tb.Rows[k][j].ToString(), fntData));
                    if (i < iSpan.Length && iSpan[i] == cBold)
                    {
                        // For example, iSpan {2, 3} gives cell 2 a colspan of 3 and advances j by
                        // 2, so the row's next two columns make no cells.
                        c.Colspan = iSpan[++i];
                        j += iSpan[i++] - 1;
                    }

                    c.PaddingTop = 0f;
                    // Only the last row gets 2 points of bottom padding, which separates the block
                    // from what follows.
                    if (k == tb.Rows.Count - 1)
                        c.PaddingBottom = 2f;
                    else
                        c.PaddingBottom = 0f;
                    c.Border = PdfPCell.NO_BORDER;
                    c.BackgroundColor = BaseColor.LightGray;
                    tbl.AddCell(c);
                    cBold++;
                }
            }
            abs_h += TotalRowHeights(document, writer.DirectContent, tbl);
            return tbl;
        }

        /// <summary>
        /// Builds the header repeated on each page as a 25/50/25 grid. An empty cell spans two rows
        /// on the left. The title and print timestamp form the first row, and the HeaderList block
        /// spans the right two columns below them. Must run before PrintHeaders queues ptbHeader.
        /// </summary>
        public void SetHeader(DataTable tb, string cTitulo, string cImage, float[] fSizes, int[] iBold = null, int[] iSpan = null)
        {
            fHeader = new float[] { 25f, 50f, 25f };
            ptbHeader = new PdfPTable(fHeader);
            ptbHeader.SetTotalWidth(fHeader);
            ptbHeader.WidthPercentage = 100;
            PdfPCell c = new PdfPCell();
            c.PaddingTop = 1;
            c.PaddingLeft = 2;
            c.PaddingRight = 2;
            c.PaddingBottom = 1;
            c.Rowspan = 2;
            c.MinimumHeight = 30;
            c.HorizontalAlignment = Element.ALIGN_CENTER;
            c.VerticalAlignment = Element.ALIGN_MIDDLE;
            c.Border = PdfPCell.NO_BORDER;
            ptbHeader.AddCell(c);

            c = new PdfPCell(new Phrase(cTitulo, fntBig));
            c.Border = PdfPCell.NO_BORDER;
            c.PaddingTop = 0;
            ptbHeader.AddCell(c);

            c = new PdfPCell(new Phrase(string.Format("Impresso em {0:dd/MM/yyyy HH:mm}", DateTime.Now), fntPagina));
            c.HorizontalAlignment = Element.ALIGN_RIGHT;
            c.VerticalAlignment = Element.ALIGN_BOTTOM;
            c.PaddingTop = 0;
            c.Border = PdfPCell.NO_BORDER;
            c.Rowspan = 1;
            ptbHeader.AddCell(c);

            c = new PdfPCell(HeaderList(tb, fSizes, iBold, iSpan));
            c.Border = PdfPCell.NO_BORDER;
            c.PaddingTop = 0;
            c.PaddingLeft = 5;
            c.Colspan = fHeader.Length - 1;
            ptbHeader.AddCell(c);

            // Measured against the document's page size at this moment, and reused as the starting
            // abs_h of every page.
            header_size = TotalRowHeights(document, writer.DirectContent, ptbHeader);
        }

        /// <summary>
        /// Starts a page in the layout: queues the shared header flagged IsNewPage, so End opens a
        /// page in this orientation before adding it.
        /// </summary>
        private void PrintHeaders(bool IsPaisagem)
        {
            lstTabelas.Add(new Config(ptbHeader, true, IsPaisagem, false));
            abs_h = header_size; //cabecalho
            nTotalPaginas++;
        }
        /// <summary>
        /// Estimates relative column widths. Each column is as wide as the widest of its longest
        /// values and its name, at 0.37 per narrow character and 0.69 per other character, with a
        /// floor of 4. Columns containing .jpg or .gif values get nImageSize times 0.15, and a
        /// column named "pis" gets 7.5. For example, the name "Nome" measures 4 times 0.69, which
        /// is 2.76, and is raised to 4.
        /// </summary>
        private float[] CalculateWordWidth(DataView datav, int nImageSize)
        {
            float fontA = 0.69F;
            float fontB = 0.37F;
            float[] w = new float[datav.Table.Columns.Count];
            for (int i = 0; i < w.Length; i++)
            {
                if (datav.Table.Columns[i].ColumnName.ToLower().Equals("pis"))
                {
                    w[i] = 7.5F;
                }
                else
                {
                    bool isOk = true;
                    string[] words = new string[datav.Count];
                    for (int x = 0; x < words.Length; x++)
                    {
                        if (i + 1 < datav.Table.Columns.Count)
                        {
                            // pega a maior palavra ou frase para medir display
                            if (datav[x][i + 1] != DBNull.Value)
                                words[x] = datav[x][i].ToString().Split('\n', '\r').OrderByDescending(s => s.Length).ToArray()[0];
                            else
                                words[x] = "";
                        }
                        else // se for a última, já pega o texto
                            words[x] = datav[x][i].ToString();
                        if (words[x].ToLower().EndsWith(".jpg") || words[x].ToLower().EndsWith(".gif"))
                        {
                            isOk = false;
                            break;
                        }
                    }
                    if (!isOk)
                    {
                        w[i] = nImageSize * .15F;
                    }
                    else
                    {
                        List<string> msg = new List<string>();
                        msg = words.Where(p => p.Length == words.Max(x => x.Length)).Distinct().ToList();
                        msg.Add(datav.Table.Columns[i].ColumnName);
                        float size = 0F;
                        for (int j = 0; j < msg.Count; j++)
                        {
                            float size_t = 0F;
                            for (int x = 0; x < msg[j].Length; x++)
                            {
                                switch (msg[j][x])
                                {
                                    case ' ':
                                    case '.':
                                    case '1':
                                    case '2':
                                    case '3':
                                    case '4':
                                    case '5':
                                    case 'I':
                                    case 'f':
                                    case 'i':
                                    case 'l':
                                    case 'r':
                                    case 't':
                                        size_t += fontB;
                                        break;
                                    default:
                                        size_t += fontA;
                                        break;
                                }
                            }
                            if (size_t > size)
                                size = size_t;
                        }
                        if (size < 4)
                            size = 4F;
                        w[i] = size;
                    }
                }
            }

            // Totals of 80 or less are scaled up by fator, totals from 80 to 100 stay as they are,
            // and a total of 100 or more returns null, which WriteTable reports as too many
            // fields.
            if (w.Sum() <= 80f)
            {
                for (int i = 0; i < w.Length; i++)
                    w[i] *= fator;
            }
            else if (w.Sum() >= 100)
                w = null;
            return w;
        }
        /// <summary>
        /// Lays dv out as one or more tables and starts a new page whenever the next row would
        /// overflow limitePagina. Returns an empty string on success; a message for an empty view
        /// when IsNewPage is set or for over-wide columns; null for an empty view otherwise; or the
        /// exception message. IsPaisagem is in and out: when null, it is chosen from the width
        /// total (80 or less is portrait, otherwise landscape) and returned to the caller.
        /// </summary>
        public string WriteTable(DataView dv, ref bool? IsPaisagem, bool IsNewPage, bool IsZebrar, bool IsCols, int nImageSize, float[] size, float tamanhoAssinatura)
        {
            try
            {
                if (dv == null || dv.Count == 0)
                {
                    if (IsNewPage)
                        return "Não há registros na tabela";

                    return null;
                }

                if (size == null)
                {
                    fSizes = CalculateWordWidth(dv, nImageSize);
                }
                else
                    fSizes = size;
                if (fSizes == null)
                    return "Por favor, selecione um número menor de campos, ou nas observações quebre as linhas com enter";

                PdfPTable tbl = null;
                // Continuing on the current page: the table and its column-name row are prepared
                // here. With IsNewPage, the loop creates them after queuing the page header.
                if (!IsNewPage)
                {
                    if (fSizes == null)
                        tbl = new PdfPTable(dv.Table.Columns.Count);
                    else
                        tbl = new PdfPTable(fSizes);
                    tbl.LockedWidth = true;
                    tbl.TotalWidth = pWidth;
                    tbl.SetWidths(fSizes);
                    tbl.WidthPercentage = 100;
                    WriteColumnsNames(dv.Table.Columns, fSizes);
                }
                if (!IsPaisagem.HasValue)
                {
                    if (fSizes.Sum() <= 80f)
                    {
                        IsPaisagem = false;
                        pWidth = PageSize.A4.Width - document.LeftMargin - document.RightMargin;
                    }
                    else
                    {
                        IsPaisagem = true;
                        pWidth = PageSize.A4.Height - document.TopMargin - document.BottomMargin;
                    }
                }
                else
                {
                    pWidth = (IsPaisagem.Value ? PageSize.A4.Height : PageSize.A4.Width) - document.RightMargin - document.LeftMargin;
                }
                // In iTextSharp, A4 is 595 by 842 points, so the limit is 802 in portrait and 555
                // in landscape.
                limitePagina = (IsPaisagem.Value ? PageSize.A4.Width : PageSize.A4.Height) - document.RightMargin - document.LeftMargin;

                PdfPCell c;
                float next_h = 0f;
                bool paginaNova = false;
                for (int i = 0; i < dv.Count; i++)
                {
                    // Breaks before this row when a break is forced, when the previous measurement
                    // would overflow, or when the last row plus the signature block height
                    // (tamanhoAssinatura) would not fit.
                    if (IsNewPage || abs_h + next_h > limitePagina || (abs_h + next_h + tamanhoAssinatura) > limitePagina && i == dv.Count - 1)
                    {
                        IsNewPage = false;
                        paginaNova = true;
                        if (tbl != null)
                        {
                            // The table built so far is queued ahead of the new header, so it
                            // closes the previous page.
                            lstTabelas.Add(new Config(tbl, false, IsPaisagem, false));
                            abs_h = next_h;
                        }

                        float[] largura = null;
                        PrintHeaders(IsPaisagem.Value);
                        if (fSizes == null)
                            tbl = new PdfPTable(dv.Table.Columns.Count);
                        else
                            tbl = new PdfPTable(largura ?? fSizes);
                        tbl.LockedWidth = true;
                        tbl.TotalWidth = pWidth;
                        tbl.SetWidths(fSizes);
                        tbl.WidthPercentage = 100;
                        WriteColumnsNames(dv.Table.Columns, largura ?? fSizes);
                    }
                    c = null;
                    // When IsCols is set, a cell followed by a null column is held back, and each
                    // following null raises its Colspan, so text spills across empty columns. A
                    // null with no held cell becomes an empty cell.
                    for (int j = 0; j < dv.Table.Columns.Count; j++)
                    {
                        if (dv[i][j] != DBNull.Value)
                        {
                            string str = dv[i][j].ToString();
                            // Image file names in the first column, or in the third column of a
                            // four-column table, are printed as a placeholder instead of the name.
                            if ((str.ToLower().EndsWith(".jpg") || str.ToLower().EndsWith(".gif")) && (j == 0 || (j == 2 && dv.Table.Columns.Count == 4)))
                                c = new PdfPCell(new Phrase("?", fntData));
                            else if (i == dv.Count - 1 && dv[i][0].ToString().StartsWith("TOTAL"))
                                c = new PdfPCell(new Phrase(str, fntBold));
                            else
                                c = new PdfPCell(new Phrase(str, fntData));
                        }
                        else
                        {
                            if (c == null) c = new PdfPCell();
                            else
                            {
                                if (!string.IsNullOrEmpty(dv[i].Row.GetColumnError(j))) c.BackgroundColor = new BaseColor(150, 150, 150);
                                c.Colspan++;
                            }
                        }
                        c.Border = PdfPCell.NO_BORDER;
                        if (IsZebrar && i % 2 == 1)
                            c.BackgroundColor = new BaseColor(245, 245, 245);
                        // Error shading overrides zebra striping. A column error is darker than a
                        // row error, and a row error of "ocorrencia" is not shaded.
                        if (!string.IsNullOrEmpty(dv[i].Row.GetColumnError(j)))
                            c.BackgroundColor = new BaseColor(150, 150, 150);
                        else if (!string.IsNullOrEmpty(dv[i].Row.RowError) && dv[i].Row.RowError != "ocorrencia")
                            c.BackgroundColor = new BaseColor(180, 180, 180);
                        if (!((j + 1) < dv.Table.Columns.Count && dv[i][j + 1] == DBNull.Value && IsCols))
                        {
                            tbl.AddCell(c);
                            c = null;
                        }
                    }
                    // Measures the whole table including the new row. If it no longer fits, the
                    // row is deleted and its index repeated, so the break check above moves it to
                    // a new page. paginaNova blocks a retry for a row just placed at a page top;
                    // otherwise a row taller than a page would be retried endlessly.
                    next_h = TotalRowHeights(document, writer.DirectContent, tbl);
                    bool retentar = !paginaNova && (abs_h + next_h > limitePagina || ((abs_h + next_h + tamanhoAssinatura) > limitePagina && i == dv.Count - 1));
                    paginaNova = false;
                    if (retentar)
                    {
                        tbl.DeleteLastRow();
                        i--;
                    }
                    if (c != null) // está quebrado, então precisa mostrar os que faltam
                    {
                        c.Border = PdfPCell.NO_BORDER;
                        if (i % 2 == 1)
                            c.BackgroundColor = new BaseColor(245, 245, 245);
                        c.Width = fSizes[i];
                        tbl.AddCell(c);
                    }
                }
                // The final table stays on the current page, so its height is added to abs_h for
                // any later calls.
                abs_h += TotalRowHeights(document, writer.DirectContent, tbl);
                lstTabelas.Add(new Config(tbl, false, IsPaisagem, false));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Builds a signature block. An observation row comes first, right-aligned. Then comes a
        /// row in which the first entry takes half the page width and the other entries share the
        /// rest, each centred under a rule of underscores, with a blank date line under the second
        /// entry. With calcularHeight set, nothing is queued, and the returned height can be passed
        /// to WriteTable as tamanhoAssinatura. The height covers only the signature row.
        /// cAssinatura must not be empty.
        /// </summary>
        public float WriteAssinatura(string[] cAssinatura, bool IsPaisagem, string cOBS, bool calcularHeight)
        {
            PdfPTable tbl = new PdfPTable(1);
            tbl.WidthPercentage = 100;
            tbl.LockedWidth = true;
            tbl.TotalWidth = pWidth;
            PdfPCell c = new PdfPCell(new Phrase(cOBS, fntOBS));
            c.Colspan = cAssinatura.Length + 1;
            c.HorizontalAlignment = Element.ALIGN_RIGHT;
            c.Border = PdfPCell.NO_BORDER;
            tbl.AddCell(c);
            if (!calcularHeight)
                lstTabelas.Add(new Config(tbl, false, IsPaisagem, false));
            float[] largura = new float[cAssinatura.Length];
            float page = (float)((IsPaisagem ? PageSize.A4.Height : PageSize.A4.Width) - document.RightMargin - document.LeftMargin);
            // For example, in portrait (555 points) with three entries, the first column is 277.5
            // and the others are 138.75 each.
            largura[0] = page / 2;

            for (int i = 1; i < cAssinatura.Length; i++)
                largura[i] = (page - largura[0]) / (cAssinatura.Length - 1);
            tbl = new PdfPTable(largura);
            tbl.LockedWidth = true;
            tbl.TotalWidth = pWidth;
            tbl.SetTotalWidth(largura);
            tbl.WidthPercentage = 100;

            for (int i = 0; i < cAssinatura.Length; i++)
            {
                if (i == 0)
                    c = new PdfPCell(new Phrase(cAssinatura[i], fntData));
                else
                {
                    // The rule has 70 divided by the entry count underscores, for example 23 for
                    // three entries. Text longer than 30 characters is cut at its last space, so
                    // such text must contain one.
                    string aux = new string('_', 70 / cAssinatura.Length) + "\r\n";
                    aux += cAssinatura[i].Length <= 30 ? cAssinatura[i] : cAssinatura[i].Remove(cAssinatura[i].LastIndexOf(' '));
                    if (i == 1)
                        aux += "\r\n\r\n___/___/_____";
                    c = new PdfPCell(new Phrase(aux, fntData));
                    c.HorizontalAlignment = Element.ALIGN_CENTER;
                }
                c.Border = PdfPCell.NO_BORDER;
                tbl.AddCell(c);
            }
            if (!calcularHeight)
                lstTabelas.Add(new Config(tbl, false, IsPaisagem, true));
            return TotalRowHeights(document, writer.DirectContent, tbl);
        }

        /// <summary>
        /// Replays the queue in order. Each IsNewPage entry sets A4 portrait or landscape, opens a
        /// page and writes the "página n de N" label right-aligned at the page top before the
        /// header is added. Signature tables are written at fixed positions, and all others flow
        /// through document.Add. Document and writer are then closed and released, so the instance
        /// cannot be used again. Throws when nothing was queued.
        /// </summary>
        public void End()
        {
            int nPg = 1;
            if (lstTabelas.Count == 0)
                throw new Exception("Não há dados para gerar o PDF");

            foreach (var dtTabela in lstTabelas)
            {
                Config cTable = dtTabela;
                if (cTable.IsNewPage)
                {
                    if (cTable.IsPaisagem.Value)
                        document.SetPageSize(PageSize.A4.Rotate());
                    else
                        document.SetPageSize(PageSize.A4);

                    document.NewPage();

                    PdfPTable ff = new PdfPTable(1);
                    ff.TotalWidth = document.Right;
                    PdfPCell c = new PdfPCell(new Phrase("página " + (nPg++) + " de " + nTotalPaginas, fntPagina));
                    c.HorizontalAlignment = Element.ALIGN_RIGHT;
                    c.PaddingTop = 20;
                    c.Border = PdfPCell.NO_BORDER;
                    ff.AddCell(c);
                    ff.WriteSelectedRows(0, -1, (float)(document.Right - ff.TotalWidth), (float)(document.PageSize.Height + fntData.Size / 2f), writer.DirectContent);
                }
                if (cTable.IsAssinatura)
                {
                    // WriteSelectedRows takes the table's top edge, so adding the single row's
                    // height to the bottom margin sets the table's bottom on the margin line.
                    cTable.tbl.WriteSelectedRows(0, -1, (float)document.LeftMargin, (float)(cTable.tbl.Rows[0].MaxHeights + document.BottomMargin), writer.DirectContent);
                }
                else
                    document.Add(cTable.tbl);
            }
            document.Close();
            writer.Close();
            document.Dispose();
            document = null;
            writer.Dispose();
            writer = null;
            GC.Collect();
        }

        /// <summary>
        /// Measures a table by laying it into a ColumnText that covers the document's content area,
        /// in simulation mode (Go(true) draws nothing). This makes iTextSharp compute the row
        /// heights, which are then summed. The result depends on the document's current page size
        /// and the table's width.
        /// </summary>
        public static float TotalRowHeights(Document document, PdfContentByte content, PdfPTable table)
        {
            float h = 0;
            ColumnText ct = new ColumnText(content);
            ct.SetSimpleColumn(document.Left, document.Bottom, document.Right, document.Top);
            ct.AddElement(table);
            ct.Go(true);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                h += table.GetRowHeight(i);
            }
            return h;
        }
    }
}
