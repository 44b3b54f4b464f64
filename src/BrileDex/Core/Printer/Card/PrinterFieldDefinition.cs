/*
 * Enumerations for card printing: which person field a printed element shows, and which font style
 * and alignment it uses. Every member has an explicit number starting at zero, so reordering names
 * never changes them.
 */
using System.Drawing.Imaging;


namespace BrileDex.Core.Printer.Card
{
    public enum PrinterFieldNameValues
    {
        Nome = 0,
        NomeCompleto = 1,
        Departamento = 2,
        Empresa = 3,
        Matricula = 4,
        RG = 5,
        CPF = 6,
        Visitor = 7

    }

    public enum PrinterFontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 3,
        BoldAndItalic = 4
    }

    public enum PrinterFontAlignment
    {
        Center = 0,
        Left = 1,
        Right = 2
    }
}
