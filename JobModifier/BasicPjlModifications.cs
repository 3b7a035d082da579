/*
 * Builds vendor-neutral PJL SET replacements from the job's finishing options: duplex and binding,
 * forced black-and-white, and copy counts. The constructor runs these steps in order and appends
 * to one Modifications list through ReplaceValue, so each entry rewrites or adds a whole '@PJL SET
 * NAME=VALUE' line. Copies are skipped when the request reports that the job will contain XCPT.
 * StopDoingModificationsAfterThis is never assigned and stays null.
 */
using Contracts;
using JobModifier;
using System.Collections.Generic;
using Common;
namespace JobModifier
{
    public class BasicPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public BasicPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            var finishingOptions = printRequest.PrintJob.FinishingOptions;
            // A None side adds no entry, so no DUPLEX or BINDING rewrite is requested.
            if (finishingOptions.Side != SideFinishingOption.None)
            {
                ApplySide(finishingOptions.Side);
            }

            if (finishingOptions.ForceBw)
            {
                ApplyForceBw();
            }

            if (finishingOptions.CopiesCount.HasValue && !printRequest.JobWillContainXcpt())
            {
                ApplyCopies(finishingOptions.CopiesCount.Value, printRequest.Printer.Vendor);
            }
        }

        /// <summary>
        /// Simplex turns duplex off and adds no BINDING entry. A duplex side turns it on and sets
        /// BINDING only for top-bottom (LONGEDGE) and left-right (SHORTEDGE); any other duplex
        /// value adds no BINDING entry.
        /// </summary>
        private void ApplySide(SideFinishingOption sideModification)
        {
            if (sideModification == SideFinishingOption.Simplex)
            {
                Modifications.ReplaceValue("DUPLEX", "OFF");
            }
            else if (sideModification.IsDuplex())
            {
                Modifications.ReplaceValue("DUPLEX", "ON");
                if (sideModification == SideFinishingOption.DuplexTopBottom)
                {
                    Modifications.ReplaceValue("BINDING", "LONGEDGE");
                }
                else if (sideModification == SideFinishingOption.DuplexLeftRight)
                {
                    Modifications.ReplaceValue("BINDING", "SHORTEDGE");
                }
            }
        }

        private void ApplyForceBw()
        {
            Modifications.ReplaceValue("PLANESINUSE", "1");
            Modifications.ReplaceValue("RENDERMODE", "GRAYSCALE");
            Modifications.ReplaceValue("COLORMODE", "BW");
        }

        /// <summary>
        /// Copies are written in three ways. The first vendor list sets COPIES=1 and puts the count
        /// in QTY, the next two vendors set only COPIES, and every other vendor sets both. For
        /// example, 3 copies on a first-list vendor give COPIES=1 and QTY=3.
        /// </summary>
        private void ApplyCopies(int copies, PrinterVendor vendor)
        {
            switch (vendor)
            {
                case PrinterVendor.Obrefen:
                case PrinterVendor.Sharp:
                case PrinterVendor.FujiObrefen:
                case PrinterVendor.FujiFilmBi:
                case PrinterVendor.Itt:
                case PrinterVendor.Ikon:
                case PrinterVendor.Hp:
                case PrinterVendor.Epson:
                    Modifications.ReplaceValue("COPIES", "1");
                    Modifications.ReplaceValue("QTY", $"{copies}");
                    break;
                case PrinterVendor.Lexmark:
                case PrinterVendor.LexmarkOemSop:
                    Modifications.ReplaceValue("COPIES", $"{copies}");
                    break;
                default:
                    Modifications.ReplaceValue("COPIES", $"{copies}");
                    Modifications.ReplaceValue("QTY", $"{copies}");
                    break;
            }
        }
    }
}
