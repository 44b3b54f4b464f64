/*
 * Prints one ID card through the Windows print system, with a front side and an optional back
 * side. OnBeginPrint, OnPrintPage and OnQueryPageSettings have the signatures of the PrintDocument
 * BeginPrint, PrintPage and QueryPageSettings events. OnBeginPrint rewrites the queue's user print
 * ticket with duplex, copies, orientation, page flip, encode-only and topcoat options. Each page
 * is then drawn on a fixed 212 x 340 unit canvas. The page handlers share the _frontOfCard flag:
 * it starts true, is cleared after the front is drawn, and then selects the back page and its
 * orientation.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Printing;
using System.Drawing;
using System.Drawing.Printing;
using BrileDex.iDSecure.Tools;

namespace BrileDex.Core.Printer.Card
{
    public class PrintCard : PrintDocument
    {
        /// <summary>
        /// Card canvas size in the page Graphics units. Every percentage in CardSettings is scaled
        /// against these two values.
        /// </summary>
        public static int totalCardWidth = 212;
        public static int totalCardHeight = 340;

        private PrinterConfiguration _printerConfiguration;
        private CardSettings _cardSettings;
        private CardContent _cardContent;

        /// <summary>
        /// Starts true. OnPrintPage clears it after the front so the next page is drawn as the
        /// back, and OnQueryPageSettings reads it to switch orientation.
        /// </summary>
        private bool _frontOfCard = true;

        public PrintCard(PrinterConfiguration printerConfiguration, CardSettings cardSettings, BrileDex.iDSecure.db.Users user)
            : base()
        {
            _printerConfiguration = printerConfiguration;
            _cardSettings = cardSettings;
            _cardContent = new CardContent(user);
        }
       
        /// <summary>
        /// Changes the queue's user print ticket, which the job picks up. Settings are applied in
        /// two merges: first the standard ticket properties, then a hand-built XML ticket with the
        /// printer's own namespace features. Each merge starts from the previous validated result
        /// so neither set is lost.
        /// </summary>
        public void OnBeginPrint(Object sender, PrintEventArgs printEventArgs)
        {		  
            using (PrintQueue pQueue = new PrintQueue(new LocalPrintServer(), _cardSettings.printerName))
            {
                PrintTicket newTicket = new PrintTicket()
                {
                    Duplexing = _cardSettings.twoPages ? Duplexing.TwoSidedLongEdge : Duplexing.OneSided,
                    CopyCount = _printerConfiguration.numCopies,
                    PageOrientation = _printerConfiguration.portraitFront ? PageOrientation.Portrait : PageOrientation.Landscape,
                }; 
                // Merging against the queue's current user ticket keeps any settings not named
                // here. It returns a ticket validated against the printer.
                ValidationResult validatedResult = pQueue.MergeAndValidatePrintTicket(pQueue.UserPrintTicket, newTicket);

                // Declares the print schema namespaces plus the printer's own namespace, prefixed
                // ns0000, which every feature added below uses.
                string customPrintTicket = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><psf:PrintTicket version=\"1\" xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\" xmlns:ns0000=\"http://schemas.datacard.com/2009/09/printing/XPS_Card_Printer\"> ";
                customPrintTicket +=  _printerConfiguration.rotateFront ? "<psf:Feature name=\"ns0000:PageFlipFront\"><psf:Option name=\"ns0000:Flipped\" /></psf:Feature>" : "<psf:Feature name=\"ns0000:PageFlipFront\"><psf:Option name=\"ns0000:None\" /></psf:Feature>";

                // Every DisablePrinting value has a case, and each adds one DocumentEncodeOnly
                // option.
                switch (_printerConfiguration.disablePrinting)
                {
                    case PrinterConfiguration.DisablePrinting.All:
                        customPrintTicket += "<psf:Feature name=\"ns0000:DocumentEncodeOnly\"><psf:Option name=\"ns0000:All\" /></psf:Feature>";
                        break;
                    case PrinterConfiguration.DisablePrinting.Off:
                        customPrintTicket += "<psf:Feature name=\"ns0000:DocumentEncodeOnly\"><psf:Option name=\"ns0000:OFF\" /></psf:Feature>";
                        break;
                    case PrinterConfiguration.DisablePrinting.Front:
                        customPrintTicket += "<psf:Feature name=\"ns0000:DocumentEncodeOnly\"><psf:Option name=\"ns0000:Front\"/></psf:Feature>";
                        break;
                    case PrinterConfiguration.DisablePrinting.Back:
                        customPrintTicket += "<psf:Feature name=\"ns0000:DocumentEncodeOnly\"><psf:Option name=\"ns0000:Back\" /> </psf:Feature>";
                        break;
                }

                // The back flip feature is sent only when the layout has back-side fields, which
                // matches the duplex choice above.
                if (_cardSettings.twoPages)
                {
                    customPrintTicket += _printerConfiguration.rotateBack ? "<psf:Feature name=\"ns0000:PageFlipBack\"><psf:Option name=\"ns0000:Flipped\" /></psf:Feature>" : "<psf:Feature name=\"ns0000:PageFlipBack\"><psf:Option name=\"ns0000:None\" /></psf:Feature>";
                }

                customPrintTicket += GetTopcoatBlockingPrintTicketXml();

                customPrintTicket += "</psf:PrintTicket>";

                XmlDocument ticket = new XmlDocument();
                // Parsing here throws on malformed XML before anything is sent to the queue.
                ticket.LoadXml(customPrintTicket);
                
                using (var stream = new MemoryStream())
                {
                    ticket.Save(stream);
                    // Saving leaves the stream at its end; rewinding lets the PrintTicket
                    // constructor read the whole document.
                    stream.Position = 0;


                    newTicket = new PrintTicket(stream)
                    {
                    };

                    // Merges over the first validated ticket, not the queue's original one, so
                    // duplex, copies and orientation are kept alongside the custom features.
                    validatedResult = pQueue.MergeAndValidatePrintTicket(validatedResult.ValidatedPrintTicket, newTicket);

                    // Assigning the ticket only stages it; Commit below writes the change to the
                    // queue.
                    pQueue.UserPrintTicket = validatedResult.ValidatedPrintTicket;

                    //debug do ticket
                    if (_printerConfiguration.showXml)
                        dxp01sdk.Util.DisplayPrintTicket(validatedResult.ValidatedPrintTicket);

                    //fila
                    pQueue.Commit();
                }
            }
        }

        /// <summary>
        /// Drawing order sets the layering: the background goes first, then the photo, then the
        /// text, each drawn over what is already there.
        /// </summary>
        public void DrawCardFront(PrintPageEventArgs pageEventArgs)
        {
            AddBackgroundImage(pageEventArgs, 1);

            if (_cardSettings.printUserImage)
            {
                AddUserImage(pageEventArgs);
            }

            foreach (var field in _cardSettings.fields.Where(f => f.printFront == 0))
            {
                AddField(pageEventArgs, field);
            }
        }

        /// <summary>
        /// Only fields with printFront 1 appear on the back, and no user photo is drawn there.
        /// </summary>
        private void DrawCardBack(PrintPageEventArgs pageEventArgs)
        {
            AddBackgroundImage(pageEventArgs, 2);

            foreach (var field in _cardSettings.fields.Where(f => f.printFront == 1))
            {
                AddField(pageEventArgs, field);
            }
        }

        private void AddField(PrintPageEventArgs pageEventArgs, Field field)
        {
            // The font size may come back smaller than field.fontSize when the text is too wide.
            string fieldContent = _cardContent.GetContent(field.info);

            int fontSize = 0;
            SolidBrush fontColor = new SolidBrush(field.GetFontColor());
            float fonteX = CalculateFloatX(fieldContent, field.fontName, field.fontSize, field.GetFontStyle(), field.margin, field.alignment, out fontSize);     
        
            // topY is a percentage of card height: 20 gives 20 x 3.4 = 68 units from the top.
            int fonteY = Convert.ToInt32(Math.Round(field.topY * (0.01 * totalCardHeight)));
            pageEventArgs.Graphics.DrawString(fieldContent, new Font(field.fontName, fontSize, field.GetFontStyle()), fontColor, fonteX, fonteY);
        }

        /// <summary>
        /// photoId 1 is used for the front and 2 for the back. When Fotos.Load returns null the
        /// side has no background. Otherwise the image is stretched over the whole 212 x 340 card
        /// and disposed after drawing.
        /// </summary>
        private void AddBackgroundImage(PrintPageEventArgs pageEventArgs, int photoId)
        {
            Bitmap image = Fotos.Load(photoId, Fotos.FotoTipo.CARTAO, 0);
            if (image != null)
            {
                pageEventArgs.Graphics.DrawImage(image, 0, 0, totalCardWidth, totalCardHeight);
                image.Dispose();
            }
        }

        /// <summary>
        /// Math.Round with no mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private int RoundAndConvertToInt(double value)
        {
            return Convert.ToInt32(Math.Round(value));
        }

        /// <summary>
        /// Fits the photo inside the configured box while keeping its aspect ratio. It then places
        /// the photo by its vertical centre and by the horizontal alignment.
        /// </summary>
        private void AddUserImage(PrintPageEventArgs pageEventArgs)
        {
            Bitmap image = _cardContent.foto;

            if (image == null)
                return; //não colocar image padrão quando não existir, o usuário pode não querer.

            // With the defaults, a height of 40% gives 136 and a width of 60% gives 127.2, rounded
            // to 127.
            int imageTotalHeight = RoundAndConvertToInt(_cardSettings.imageHeight * 0.01 * totalCardHeight);
            int imageTotalWidth = RoundAndConvertToInt(_cardSettings.imageWidth * 0.01 * totalCardWidth);

            int newImageHeight = -1;
            int newIamgeWidth = -1;
            //adequando a imagem do usuário
            double originalImageRatio = 1.0 * image.Size.Height / image.Size.Width;
            double newImageRatio = 1.0 * imageTotalHeight / imageTotalWidth;

            // A relatively taller photo fills the box height and a relatively wider one fills the
            // width. For example, a 300 x 400 photo has ratio 1.333, above the box's 136/127 =
            // 1.071, so it becomes 136 high and 136 / 1.333 = 102 wide.
            if (originalImageRatio > newImageRatio)
            {
                newImageHeight = imageTotalHeight;
                newIamgeWidth = RoundAndConvertToInt(imageTotalHeight / originalImageRatio);
            }
            else if (originalImageRatio < newImageRatio)
            {
                newImageHeight = RoundAndConvertToInt(imageTotalWidth * originalImageRatio);
                newIamgeWidth = imageTotalWidth;
            }
            else if (originalImageRatio == newImageRatio)
            {
                newImageHeight = imageTotalHeight;
                newIamgeWidth = imageTotalWidth;
            }

            // imageTop marks the vertical centre of the photo: 30% gives 102, and half the 136
            // height moves the top edge up to 34.
            int imageTop = RoundAndConvertToInt(_cardSettings.imageTop * 0.01 * totalCardHeight);

            int newImageTop = RoundAndConvertToInt(imageTop - newImageHeight * 0.5);

            int imageLeft = -1;

            // Centre alignment ignores the margin, so a 102-wide photo starts at 106 - 51 = 55.
            // Left alignment puts the box edge margin% from the left. Right alignment uses the box
            // width, not the fitted width: margin 5 and width 60 give (1 - 0.65) x 212 = 74.2,
            // rounded to 74. Any other alignment value leaves imageLeft at -1.
            if (_cardSettings.imageHorizontalAlignment == 0)//center
                imageLeft = RoundAndConvertToInt(0.5 * totalCardWidth - newIamgeWidth * 0.5);

            else if (_cardSettings.imageHorizontalAlignment == 1)//left
                imageLeft = RoundAndConvertToInt(_cardSettings.imageHorizontalMargin * 0.01 * totalCardWidth);

            else if (_cardSettings.imageHorizontalAlignment == 2)//right
                imageLeft = RoundAndConvertToInt((1.0 - (_cardSettings.imageHorizontalMargin + _cardSettings.imageWidth) * 0.01) * totalCardWidth);

            if (image != null)
            {
                pageEventArgs.Graphics.DrawImage(image, imageLeft, newImageTop, newIamgeWidth, newImageHeight);
                image.Dispose();
            }
        }

        /// <summary>
        /// Returns the text's x position, and through fontSize the chosen size. The size starts at
        /// idealFontSize and drops one point at a time until the measured width is under 98% of the
        /// allowed width. Text is measured on the Graphics of a 1 x 1 bitmap, since only its size
        /// is needed.
        /// </summary>
        private int CalculateFloatX(string fieldContent, string fontName, int idealFontSize, FontStyle fontStyle, int margin, int alignment, out int fontSize)
        {
            var fieldAlignment = (PrinterFontAlignment)alignment;
            int fontSizeInner = idealFontSize;
            bool fontSizeFits = false;
            int horizontalLimite = totalCardWidth;

            // Centred text may use the whole card width, while left or right text loses its
            // margin. Margin 10 gives 191, so the text must measure under 187.18.
            if(fieldAlignment != PrinterFontAlignment.Center)
            {
                horizontalLimite = Convert.ToInt32(Math.Round((1.0 - 0.01 * margin) * totalCardWidth));
            }

            SizeF sizeFontSize = SizeF.Empty;

            while (!fontSizeFits)
            {
                var fonte = new Font(fontName, fontSizeInner, fontStyle);
                var image = new Bitmap(1, 1);
                sizeFontSize = Graphics.FromImage(image).MeasureString(fieldContent, fonte);

                if (sizeFontSize.Width < 0.98 * horizontalLimite)
                {
                    fontSizeFits = true;
                }
                else
                {
                    fontSizeInner--;
                }

                image.Dispose();
            }

            fontSize = fontSizeInner;

            // Left: margin 10 starts the text at 21.2, rounded to 21.
            if (fieldAlignment == PrinterFontAlignment.Left)
            {
                return Convert.ToInt32(Math.Round(margin * (0.01 * totalCardWidth)));
            }

            // Right: the text ends margin% from the right edge. Margin 10 and text width 80 give
            // 190.8 - 80 = 110.8, rounded to 111.
            if (fieldAlignment == PrinterFontAlignment.Right)
            {
                return Convert.ToInt32(Math.Round((100 - margin) * (0.01 * totalCardWidth) - sizeFontSize.Width));
            }

            // Centre: half the card width minus half the text width, e.g. 106 - 40 = 66 for text
            // 80 wide.
            return Convert.ToInt32(Math.Round(0.5 * totalCardWidth - 0.5 * sizeFontSize.Width));

        }

        /// <summary>
        /// The first call draws the front and asks for another page only when the layout has back
        /// fields. The second call draws the back and leaves HasMorePages false, which ends the
        /// job.
        /// </summary>
        public void OnPrintPage(Object sender, PrintPageEventArgs pageEventArgs)
        {		        
            if (_frontOfCard)
            {
                DrawCardFront(pageEventArgs);
                _frontOfCard = false;
                pageEventArgs.HasMorePages = _cardSettings.twoPages;
            }
            else
            {
                DrawCardBack(pageEventArgs);
            }

        }

        /// <summary>
        /// PrintDocument raises this before each page. The front keeps the orientation set in the
        /// print ticket. Before the back page the flag is already cleared, so the back's
        /// orientation comes from portraitBack.
        /// </summary>
        public void OnQueryPageSettings(Object sender, QueryPageSettingsEventArgs queryEventArgs)
        {
            if (!_frontOfCard)
            {
                queryEventArgs.PageSettings.Landscape = !_printerConfiguration.portraitBack;
            }
        }

        /// <summary>
        /// Builds the topcoat features for each side from a short code. "all" sends All, while
        /// "magjis", "mag2", "mag3" and "chip" send Except plus an exception naming that stripe or
        /// chip area. Any other value, including empty or null, adds nothing for that side. The two
        /// sides are handled independently.
        /// </summary>
        private string GetTopcoatBlockingPrintTicketXml()
        {
            var output = string.Empty;

            switch (_printerConfiguration.topcoatBlockingFront)
            {
                case "all":
                    output += "<psf:Feature name=\"ns0000:PageFrontPrintAndTopcoat\"><psf:Option name=\"ns0000:All\" /></psf:Feature>";
                    break;
                case "magjis":
                    output += "<psf:Feature name=\"ns0000:PageFrontPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageFrontTopcoatException\"><psf:Option name=\"ns0000:JIS_SingleTrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "mag2":
                    output += "<psf:Feature name=\"ns0000:PageFrontPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageFrontTopcoatException\"><psf:Option name=\"ns0000:ISO2_TrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "mag3":
                    output += "<psf:Feature name=\"ns0000:PageFrontPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageFrontTopcoatException\"><psf:Option name=\"ns0000:ISO3_TrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "chip":
                    output += "<psf:Feature name=\"ns0000:PageFrontPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageFrontTopcoatException\"><psf:Option name=\"ns0000:ISO_7816_ContactedSmartCard\" /></psf:Feature>";
                    break;
            }

            switch (_printerConfiguration.topcoatBlockingBack)
            {
                case "all":
                    output += "<psf:Feature name=\"ns0000:PageBackPrintAndTopcoat\"><psf:Option name=\"ns0000:All\" /></psf:Feature>";
                    break;
                case "magjis":
                    output += "<psf:Feature name=\"ns0000:PageBackPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageBackTopcoatException\"><psf:Option name=\"ns0000:JIS_SingleTrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "mag2":
                    output += "<psf:Feature name=\"ns0000:PageBackPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageBackTopcoatException\"><psf:Option name=\"ns0000:ISO2_TrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "mag3":
                    output += "<psf:Feature name=\"ns0000:PageBackPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageBackTopcoatException\"><psf:Option name=\"ns0000:ISO3_TrackMagneticStripe\" /></psf:Feature>";
                    break;
                case "chip":
                    output += "<psf:Feature name=\"ns0000:PageBackPrintAndTopcoat\"><psf:Option name=\"ns0000:Except\" /></psf:Feature>";
                    output += "<psf:Feature name=\"ns0000:PageBackTopcoatException\"><psf:Option name=\"ns0000:ISO_7816_ContactedSmartCard\" /></psf:Feature>";
                    break;
            }

            return output;
        }
    }
}
