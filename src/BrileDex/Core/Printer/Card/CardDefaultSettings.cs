/*
 * Supplies the starting card layout and the option lists offered for editing it. NewConfiguration
 * builds a new CardSettings on each read, with one text field and photo box values given as
 * percentages of the card size. The constructor fills the printer, font-size and font-name lists
 * from the local machine. It then starts its own fields list with the default field.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace BrileDex.Core.Printer.Card
{
    public class CardDefaultSettings
    {
        /// <summary>
        /// Each get builds new objects, so changing the returned settings never alters later
        /// defaults.
        /// </summary>
        public static CardSettings NewConfiguration
        {
            get
            {
                var defaultFontName = "Arial";
                var defaultFontColor = "Black";
                var defaultFontSize = 16;


                // PrintCard treats these values as percentages: a 60 x 40 box becomes 127 x 136
                // units on the 212 x 340 card, centred vertically at 30%, which is 102 units.
                return new CardSettings()
                {
                    imageHorizontalAlignment = 0,
                    imageHorizontalMargin = 0,
                    imageTop = 30,
                    imageWidth = 60,
                    imageHeight = 40,
                    fields = new List<Field>()
                     {
                         new Field()
                         {
                             info = 0,//nome
                             fontName = defaultFontName,
                             fontStyle = 0, //regular
                             fontSize = defaultFontSize,
                             fontColor = defaultFontColor,
                             alignment = 0, //center
                             margin = 0,
                             topY = 20,
                             printFront =0, // imprime na frente
                         },
                     }
                };
            }
        }
        public string[] availablePrinters { get; set; }
        public string[] availableFontNames { get; set; }
        public int[] availableFontSizes { get; set; }

        public CardDefaultSettings()
        {
            // Copies the installed printer names into a plain array sized to the collection.
            PrinterSettings.StringCollection sc = PrinterSettings.InstalledPrinters;
            availablePrinters = new string[sc.Count];
            for (int i = 0; i < availablePrinters.Length; i++)
            {
                availablePrinters[i] = sc[i];
            }

            availableFontSizes = new int[] { 10, 12, 14, 16, 18, 20, 22 };

            var families = FontFamily.Families;
            availableFontNames = families.Select(f => f.Name).ToArray();

            // Only the name strings are kept, so each family can be disposed once its name is
            // copied.
            foreach(var f in families)
            {
                f.Dispose();
            }

            // Reads NewConfiguration again, so this default field is a new object and is not
            // shared with any other settings.
            fields = new List<Field>() { NewConfiguration.fields[0] };
        }

        public List<Field> fields { get; set; }
    }
}
