/*
 * Chooses the header modification groups for one print request. A switch on the printer vendor
 * adds at most one vendor PJL group, and for three vendors a PostScript group as well. Each group
 * goes through AddPjlModification or AddPostScriptModification, so it is kept only when the job
 * contains that language. Force-basic then adds the generic PJL group, plus the generic PostScript
 * group unless the driver is ApsNextGen. A PjlReplace setting adds GenericPjlModifications last.
 * The returned list keeps this order and holds both PJL and PostScript groups despite its local
 * name.
 */
using System.Collections.Generic;
using Configuration;
using Contracts;
using JobModifier;
using NLog;

namespace JobModifier
{
    public class HeaderModificationFactory : IHeaderModificationFactory
    {
        /// <summary>
        /// Shared by all instances and used only in the default vendor case.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IReceiveConfiguration receiveConfiguration;

        /// <summary>
        /// Both configurations are stored as given and passed on to the groups that read them:
        /// delivery settings go to two vendor groups and receive settings to one.
        /// </summary>
        public HeaderModificationFactory(IDeliveryConfiguration deliveryConfiguration, IReceiveConfiguration receiveConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            this.receiveConfiguration = receiveConfiguration;
        }

        /// <summary>
        /// printDriver matters only for the force-basic PostScript group. Vendors that share a case
        /// share one group class; for example, the four vendors in the first case all get the same
        /// group.
        /// </summary>
        public List<IHeaderModificationGroup> Create(PrintRequest request, Driver printDriver)
        {
            var pjlModifications = new List<IHeaderModificationGroup>();
            switch (request.Printer.Vendor)
            {
                case PrinterVendor.Konica:
                case PrinterVendor.Nrg:
                case PrinterVendor.Kyocera:
                case PrinterVendor.Lanier:
                    // Each group is constructed before the language check, so every constructor
                    // here runs and reads the request even when its group is then dropped.
                    pjlModifications.AddPjlModification(request, new KonicaPjlModifications(request));
                    break;
                case PrinterVendor.Obrefen:
                    // This vendor gets the receive configuration, not the delivery one.
                    pjlModifications.AddPjlModification(request,
                        new ObrefenPjlModifications(request, receiveConfiguration));
                    pjlModifications.AddPostScriptModification(request, new ObrefenPsModifications(request));
                    break;
                case PrinterVendor.FujiObrefen:
                case PrinterVendor.FujiFilmBi:
                case PrinterVendor.Itt:
                case PrinterVendor.Ikon:
                    pjlModifications.AddPjlModification(request, new FujiObrefenPjlModifications(request));
                    break;
                case PrinterVendor.Toshiba:
                case PrinterVendor.InfoPrint:
                case PrinterVendor.IBM:
                    pjlModifications.AddPjlModification(request, new ToshibaPjlModifications(deliveryConfiguration, request));
                    break;
                case PrinterVendor.Sharp:
                    pjlModifications.AddPjlModification(request, new SharpPjlModifications(request));
                    break;
                case PrinterVendor.Ricoh:
                    pjlModifications.AddPjlModification(request, new RicohPjlModifications(request));
                    pjlModifications.AddPostScriptModification(request, new RicohPsModifications(request));
                    break;
                case PrinterVendor.RicohOemSop:
                    pjlModifications.AddPjlModification(request, new RicohSopPjlModifications(request));
                    break;
                case PrinterVendor.Samsung:
                    pjlModifications.AddPjlModification(request, new SamsungPjlModifications(request));
                    break;
                case PrinterVendor.Lexmark:
                case PrinterVendor.LexmarkOemSop:
                    pjlModifications.AddPjlModification(request, new LexmarkPjlModifications(request));
                    break;
                case PrinterVendor.Hp:
                    pjlModifications.AddPjlModification(request, new HpPjlModifications(deliveryConfiguration, request));
                    break;
                case PrinterVendor.Epson:
                    pjlModifications.AddPjlModification(request, new EpsonPjlModifications(request));
                    pjlModifications.AddPostScriptModification(request, new EpsonPsModifications(request));
                    break;
                case PrinterVendor.Bsi:
                    pjlModifications.AddPjlModification(request, new KonicaBsiPjlModifications(request));
                    break;
                case PrinterVendor.Brother:
                    pjlModifications.AddPjlModification(request, new BrotherPjlModifications(request));
                    break;
                // Unlisted vendors get no vendor group but still reach the force-basic and replace
                // steps below.
                default:
                    logger.Info("Printer vendor [{0}] - no vendor specific PJL modifications will be applied.",
                        request.Printer.Vendor);
                    break;
            }

            // These generic groups come after any vendor groups in the list.
            if (request.PrintJob.FinishingOptions.ForceBasic)
            {
                pjlModifications.AddPjlModification(request, new BasicPjlModifications(request));
                // With ApsNextGen only the basic PJL group is added, and BasicPsModifications is
                // never constructed.
                if (printDriver != Driver.ApsNextGen)
                {
                    pjlModifications.AddPostScriptModification(request, new BasicPsModifications(request));
                }
            }

            if (request.PrintJob.FinishingOptions.PjlReplace != null)
            {
                pjlModifications.AddPjlModification(request, new GenericPjlModifications(request));
            }

            return pjlModifications;
        }
    }
}
