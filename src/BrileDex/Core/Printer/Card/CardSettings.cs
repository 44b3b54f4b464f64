/*
 * Holds a card layout: the target printer, the photo box and a list of text fields, which can be
 * serialized to JSON with Json.NET. Field describes one line of text, and its helpers turn the
 * stored integers and color string into System.Drawing values for PrintCard. Positions and sizes
 * are percentages of the card's width or height. printFront chooses the side: PrintCard draws 0 on
 * the front and 1 on the back.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BrileDex.Core.Printer.Card
{
    public class CardSettings
    {
        public string printerName { get; set; }
        public bool printUserImage { get; set; }
        public int imageHorizontalMargin { get; set; }
        public int imageHorizontalAlignment { get; set; } //0 - center, 1 - left, 2 - right
        public int imageTop { get; set; }
        public int imageWidth { get; set; }
        public int imageHeight { get; set; }
        /// <summary>
        /// PrintCard uses this to request duplex printing and a second page. An empty field list
        /// gives false.
        /// </summary>
        public bool twoPages
        {
            get
            {
                if (fields.Any(f => f.printFront > 0))
                    return true;
                return false;
            }
        }
        public List<Field> fields { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public CardSettings()
        {
            // Starts with an empty list so twoPages and the drawing loops can enumerate fields
            // without a null check.
            fields = new List<Field>();
        }
    }

    public class Field
    {
        public int info { get; set; }
        public string fontName { get; set; }
        public int fontStyle { get; set; }
        public int fontSize { get; set; }
        public string fontColor { get; set; }
        public int alignment { get; set; }
        public int topY { get; set; }
        public int printFront { get; set; }
        public int margin { get; set; }

        /// <summary>
        /// Unknown style codes fall back to Regular, the same as an explicit Regular.
        /// </summary>
        internal System.Drawing.FontStyle GetFontStyle()
        {
            var style = (PrinterFontStyle)fontStyle;

            if (style == PrinterFontStyle.Bold)
                return System.Drawing.FontStyle.Bold;
            if (style == PrinterFontStyle.BoldAndItalic)
                return System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic;
            if (style == PrinterFontStyle.Italic)
                return System.Drawing.FontStyle.Italic;
            if (style == PrinterFontStyle.Regular)
                return System.Drawing.FontStyle.Regular;
            if (style == PrinterFontStyle.Underline)
                return System.Drawing.FontStyle.Underline;
            return System.Drawing.FontStyle.Regular;
        }

        internal System.Drawing.Color GetFontColor()
        {
            // Accepts HTML color forms, such as a named color like "Black" or a "#RRGGBB" hex
            // value.
            return System.Drawing.ColorTranslator.FromHtml(fontColor);
        }
    }
}
