/*
 * Builds PDF reports with iTextSharp into an in-memory stream that is returned as bytes and
 * optionally saved to a file. The constructor sets up the document, writer and fonts, then calls
 * the abstract Init so a subclass can start its content. Subclasses build tables with the render
 * helpers and queue them in listTables. End lets the subclass flush its last block, puts each
 * queued table on its own A4 page with a footer, closes everything and returns the bytes.
 */
using BrileDex.Core.Resources;
using BrileDex.iDSecure.db;
using BrileDex.iDSecure.Tools;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;

namespace BrileDex.iDSecure.Tools
{
	public abstract class PDFbase
	{
		/// <summary>
		/// Receives the whole PDF through writer; End reads it with ToArray only after the document
		/// and writer are closed, so the file is complete.
		/// </summary>
		protected MemoryStream ms = new MemoryStream();
		protected Document document;
		protected PdfWriter writer;
		protected Font fntTitle;
		protected Font fntData;
		protected Font fntEmployer;
		protected Font fntEmployerAddress;
		protected Font fntSignature;
		protected List<PdfPTable> listTables;
		/// <summary>
		/// Applied to all four sides in the constructor; the footer's literal 20 and 40 leave the
		/// same 20 units at each side.
		/// </summary>
		public const int Margin = 20;
		public const float RowHeight = 18f;
		/// <summary>
		/// 15 is the sum of the iTextSharp border flags top 1, bottom 2, left 4 and right 8, so a
		/// cell with this border gets a full box.
		/// </summary>
		public const int ALL_BORDER = 15;

		/// <summary>
		/// Builds a new seven-element array on every read, translating each key again.
		/// </summary>
		protected string[] GetWeekDays
		{
			get
			{
				return new string[7]
				{
					Localization.Translate("dom"),
					Localization.Translate("seg"),
					Localization.Translate("ter"),
					Localization.Translate("qua"),
					Localization.Translate("qui"),
					Localization.Translate("sex"),
					Localization.Translate("sab")
				};
			}
		}

		/// <summary>
		/// Starts at 1 and only RenderFooter advances it, after printing the value, so each footer
		/// shows the page it sits on.
		/// </summary>
		protected int CurrentPage
		{
			get;
			set;
		}

		/// <summary>
		/// End reads this for every page, choosing rotated A4 when true and plain A4 otherwise, so
		/// it must be set before End is called.
		/// </summary>
		protected bool IsPaisagem
		{
			get;
			set;
		} = false;


		/// <summary>
		/// Init is called last, after the document is open and the fonts exist. It runs inside the
		/// base constructor, so a subclass's own constructor body has not run yet.
		/// </summary>
		public PDFbase()
		{
			CurrentPage = 1;
			listTables = new List<PdfPTable>();
			document = new Document();
			document.SetMargins(Margin, Margin, Margin, Margin);
			// The writer must be attached before Open so that it captures everything added to the
			// document.
			writer = PdfWriter.GetInstance(document, ms);
			document.Open();
			fntTitle = FontFactory.GetFont("Helvetica", 13f, 1, BaseColor.Black);
			fntData = FontFactory.GetFont("Helvetica", 9f);
			fntEmployer = FontFactory.GetFont("Helvetica", 10f, 1, BaseColor.Black);
			fntEmployerAddress = FontFactory.GetFont("Helvetica", 9f, 1, BaseColor.Black);
			Init();
		}

		protected abstract void Init();

		/// <summary>
		/// Each title becomes one centred, vertically middled, gray cell; the cells fill the table
		/// left to right, wrapping by its column count.
		/// </summary>
		protected void RenderTitle(PdfPTable table, Font fnt, params string[] titles)
		{
			foreach (string text in titles)
			{
				PdfPTable obj = table;
				PdfPCell obj2 = new PdfPCell(new Phrase(text, fnt))
				{
					HorizontalAlignment = 1,
					VerticalAlignment = 5
				};
				obj2.BackgroundColor = BaseColor.LightGray;
				obj.AddCell(obj2);
			}
		}

		/// <summary>
		/// Adds nothing only when razaoSocial is exactly empty. Example: "X", "T", "1", "E" gives
		/// the line "X - T: 1 - E".
		/// </summary>
		protected void AddEmployer(ref PdfPTable header, string razaoSocial, string tipoDoc, string docNumber, string endereco)
		{
			if (!(razaoSocial == ""))
			{
				string text = "";
				text = text + razaoSocial + " - ";
				text = text + tipoDoc + ": ";
				text = text + docNumber + " - ";
				text += endereco;
				PdfPTable obj = header;
				PdfPCell obj2 = new PdfPCell(new Phrase(text, fntEmployer))
				{
					HorizontalAlignment = 1,
					Colspan = 6,
					FixedHeight = 15f
				};
				obj2.Border = 0;
				obj.AddCell(obj2);
			}
		}

		/// <summary>
		/// Returns a one-column, full-width table: the optional employer line, the translated title
		/// centred at 30 high, then the date range right-aligned at the top of a 30-high cell. The
		/// caller decides where to add it.
		/// </summary>
		protected PdfPTable MainTitle(string name, DateTime dtInicio, DateTime dtFim, string razaoSocial, string tipoDoc, string docNumber, string endereco)
		{
			PdfPTable pdfPTable = new PdfPTable(1)
			{
				WidthPercentage = 100f
			};
			AddEmployer(ref pdfPTable, razaoSocial, tipoDoc, docNumber, endereco);
			PdfPTable obj = pdfPTable;
			PdfPCell obj2 = new PdfPCell(new Phrase(Localization.Translate(name), fntTitle))
			{
				HorizontalAlignment = 1,
				FixedHeight = 30f
			};
			obj2.Border = 0;
			obj.AddCell(obj2);
			PdfPTable obj3 = pdfPTable;
			PdfPCell obj4 = new PdfPCell(new Phrase(Localization.TranslateArgs("pdfDateRange", dtInicio, dtFim)))
			{
				HorizontalAlignment = 2,
				VerticalAlignment = 4,
				FixedHeight = 30f
			};
			obj4.Border = 0;
			obj3.AddCell(obj4);
			return pdfPTable;
		}

		/// <summary>
		/// Adds one cell per data column. A null value becomes a single space. When given, halign
		/// is indexed by column position and needs an entry for every column. A fixed height clips
		/// taller text, while a minimum height lets the cell grow.
		/// </summary>
		protected void RenderRow(PdfPTable table, DataRow row, Font fnt, bool isLineGray, float height = 15f, bool isFixRowHeight = true, int[] halign = null)
		{
			for (int i = 0; i < row.Table.Columns.Count; i++)
			{
				DataColumn dataColumn = row.Table.Columns[i];
				PdfPCell pdfPCell = new PdfPCell(new Phrase(row.IsNull(dataColumn.ColumnName) ? " " : row[dataColumn.ColumnName].ToString(), fnt))
				{
					HorizontalAlignment = ((halign == null) ? 1 : halign[i]),
					VerticalAlignment = 5
				};
				if (isFixRowHeight)
				{
					pdfPCell.FixedHeight = height;
				}
				else
				{
					pdfPCell.MinimumHeight = height;
				}
				if (isLineGray)
				{
					pdfPCell.BackgroundColor = new BaseColor(245, 245, 245);
				}
				table.AddCell(pdfPCell);
			}
		}

		/// <summary>
		/// With defaults the cell is centred, middled, borderless, 20 high and uses fntData.
		/// </summary>
		protected PdfPCell NewCell(string value, int halign = 1, int valign = 5, int border = 0, float height = 20f, Font fnt = null, BaseColor backColor = null, int colspan = 1, int rowspan = 1)
		{
			PdfPCell pdfPCell = new PdfPCell(new Phrase(value, fnt ?? fntData))
			{
				HorizontalAlignment = halign,
				VerticalAlignment = valign
			};
			pdfPCell.Border = border;
			pdfPCell.FixedHeight = height;
			pdfPCell.Colspan = colspan;
			pdfPCell.Rowspan = rowspan;
			PdfPCell pdfPCell2 = pdfPCell;
			if (backColor != null)
			{
				pdfPCell2.BackgroundColor = backColor;
			}
			return pdfPCell2;
		}

		/// <summary>
		/// Drawn straight onto the page content at an absolute position, outside the document flow;
		/// its top sits at 40 minus the font size, 31 for the 9-point data font. WriteSelectedRows
		/// needs TotalWidth set. The total page count is listTables.Count, so the footer assumes
		/// one page per table.
		/// </summary>
		protected void RenderFooter(string cOperator, int nReg)
		{
			PdfPTable pdfPTable = new PdfPTable(5)
			{
				TotalWidth = document.PageSize.Right - 40f
			};
			pdfPTable.AddCell(NewCell(cOperator, 0, 5, 1, 20f, fntData, null, 1, 1));
			pdfPTable.AddCell(NewCell(DateTime.Now.ToString(Localization.TranslateArgs("DateTimeFormatFull"), CultureInfo.InvariantCulture), 1, 5, 1, 20f, fntData, null, 1, 1));
			pdfPTable.AddCell(NewCell("Control iD - " + Software.ServiceName, 1, 5, 1, 20f, fntData, null, 1, 1));
			pdfPTable.AddCell(NewCell(Localization.TranslateArgs("totalregisters", nReg), 1, 5, 1, 20f, fntData, null, 1, 1));
			pdfPTable.AddCell(NewCell(Localization.TranslateArgs("pdfPageNtoMax", CurrentPage++, listTables.Count), 2, 5, 1, 20f, fntData, null, 1, 1));
			pdfPTable.WriteSelectedRows(0, -1, 20f, 40f - fntData.Size, writer.DirectContent);
		}

		/// <summary>
		/// End calls this with lEndCall true before emitting pages, so a subclass can move a
		/// pending table into listTables.
		/// </summary>
		protected virtual void EndDataBlock(bool lEndCall, string type = "")
		{
		}

		public byte[] End(string cOperator, int nReg, string cFile = null, string type = "")
		{
			EndDataBlock(true, type);
			foreach (PdfPTable listTable in listTables)
			{
				if (IsPaisagem)
				{
					// The page size takes effect at the following NewPage, so it is set first.
					document.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
				}
				else
				{
					document.SetPageSize(iTextSharp.text.PageSize.A4);
				}


				document.NewPage();
				document.Add(listTable);
				RenderFooter(cOperator, nReg);
			}
			document.Close();
			writer.Close();
			document.Dispose();
			// The document and writer are nulled, so the object cannot produce another report
			// after End.
			document = null;
			writer.Dispose();
			writer = null;
			GC.Collect();
			byte[] array = ms.ToArray();
			if (cFile != null)
			{
				File.WriteAllBytes(cFile, array);
			}
			return array;
		}

		/// <summary>
		/// Wraps the table in a ColumnText on the page content without drawing it. When Paisagem is
		/// true, the area runs from the origin to the current page height and width, swapped and
		/// without margins. Otherwise it is the area inside the margins.
		/// </summary>
		protected ColumnText Simulate(PdfPTable table, bool Paisagem)
		{
			ColumnText columnText = new ColumnText(writer.DirectContent);
			if (Paisagem)
			{
				columnText.SetSimpleColumn(document.PageSize.Height, document.PageSize.Width, 0f, 0f);
			}
			else
			{
				columnText.SetSimpleColumn(document.Left, document.Bottom, document.Right, document.Top);
			}
			columnText.AddElement(table);
			return columnText;
		}

		/// <summary>
		/// Only when the AddReportSignature setting is true, adds a borderless cell spanning
		/// dadosColumnsCount. It holds a nested four-column block with relative widths 6, 8, 6 and
		/// 8 out of 28. The block has a 25-high spacer row, then the signature lines and then the
		/// two labels, each preceded by an empty cell. Any exception is swallowed, so the report is
		/// still produced, just without signatures.
		/// </summary>
		public void AddSignatures(PdfPTable table, int dadosColumnsCount)
		{
			try
			{
				if (ConfigNamesValues.Get<bool>(NameValues.AddReportSignature))
				{
					PdfPTable pdfPTable = new PdfPTable(4)
					{
						WidthPercentage = 100f
					};
					pdfPTable.SetWidths(new float[4]
					{
						6f,
						8f,
						6f,
						8f
					});
					PdfPTable obj = pdfPTable;
					PdfPCell obj2 = new PdfPCell(new Phrase("", fntSignature))
					{
						HorizontalAlignment = 0,
						VerticalAlignment = 6,
						Colspan = 4,
						FixedHeight = 25f
					};
					obj2.Border = 0;
					obj.AddCell(obj2);
					pdfPTable.AddCell(NewCell("", 1, 5, 0, 20f, null, null, 1, 1));
					PdfPTable obj3 = pdfPTable;
					PdfPCell obj4 = new PdfPCell(new Phrase("___________________________________", fntSignature))
					{
						HorizontalAlignment = 1,
						VerticalAlignment = 6,
						FixedHeight = 15f
					};
					obj4.Border = 0;
					obj3.AddCell(obj4);
					pdfPTable.AddCell(NewCell("", 1, 5, 0, 20f, null, null, 1, 1));
					PdfPTable obj5 = pdfPTable;
					PdfPCell obj6 = new PdfPCell(new Phrase("___________________________________", fntSignature))
					{
						HorizontalAlignment = 1,
						VerticalAlignment = 6,
						FixedHeight = 15f
					};
					obj6.Border = 0;
					obj5.AddCell(obj6);
					pdfPTable.AddCell(NewCell("", 1, 5, 0, 20f, null, null, 1, 1));
					PdfPTable obj7 = pdfPTable;
					PdfPCell obj8 = new PdfPCell(new Phrase(Localization.Translate("AssinaturaEmpregador"), fntSignature))
					{
						HorizontalAlignment = 1,
						VerticalAlignment = 6,
						FixedHeight = 20f
					};
					obj8.Border = 0;
					obj7.AddCell(obj8);
					pdfPTable.AddCell(NewCell("", 1, 5, 0, 20f, null, null, 1, 1));
					PdfPTable obj9 = pdfPTable;
					PdfPCell obj10 = new PdfPCell(new Phrase(Localization.Translate("AssinaturaEmpregado"), fntSignature))
					{
						HorizontalAlignment = 1,
						VerticalAlignment = 6,
						FixedHeight = 20f
					};
					obj10.Border = 0;
					obj9.AddCell(obj10);
					PdfPTable obj11 = table;
					PdfPCell obj12 = new PdfPCell(pdfPTable)
					{
						Colspan = dadosColumnsCount
					};
					obj12.Border = 0;
					obj11.AddCell(obj12);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
