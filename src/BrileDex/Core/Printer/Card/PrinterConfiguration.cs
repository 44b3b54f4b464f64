/*
 * Holds the job options that PrintCard turns into print ticket settings: copies, per-side
 * orientation and page flip, encode-only mode, topcoat blocking codes and XML display.
 * CreateInstance returns an instance with every option set explicitly.
 */
using System;

namespace BrileDex.Core.Printer.Card
{
    public class PrinterConfiguration
    {
        /// <summary>
        /// PrintCard maps each value to one DocumentEncodeOnly option in the custom print ticket.
        /// </summary>
        public enum DisablePrinting
        {
            All = 0,
            Off = 1,
            Front = 2,
            Back = 3
        }

        public bool checkSupplies;

        public DisablePrinting disablePrinting = DisablePrinting.Off;

        public bool jobCompletion;
        public bool magstripe;
        /// <summary>
        /// Passed to the ticket's CopyCount.
        /// </summary>
        public short numCopies = 1;

        /// <summary>
        /// false prints that side in landscape: the front through the ticket's PageOrientation, the
        /// back through the page settings.
        /// </summary>
        public bool portraitBack;
        public bool portraitFront;
        /// <summary>
        /// Chooses the Flipped or None option of the page flip feature for that side.
        /// </summary>
        public bool rotateBack;
        public bool rotateFront;
        public bool showXml;

        /// <summary>
        /// Topcoat codes read by PrintCard. Empty, null or unrecognized codes add no topcoat
        /// feature.
        /// </summary>
        public string topcoatBlockingBack;

        public string topcoatBlockingFront;


        /// <summary>
        /// Both topcoat codes start empty, so no topcoat feature is sent until a code is chosen.
        /// </summary>
        public static PrinterConfiguration CreateInstance()
        {
            return new PrinterConfiguration()
            {
                checkSupplies = false,
                disablePrinting = DisablePrinting.Off,
                jobCompletion = false,
                magstripe = false,
                numCopies = 1,
                portraitBack = true,
                portraitFront = true,
                rotateBack = false,
                rotateFront = false,
                showXml = false,
                topcoatBlockingBack = String.Empty,
                topcoatBlockingFront = String.Empty
            };
        }
    }
}
