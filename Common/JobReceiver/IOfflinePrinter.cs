/*
 * Gets a print request for a job ticket, given the unavailable printers and a user name, and
 * persists the last used printer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    public interface IOfflinePrinter
    {
        Task<PrintRequest> GetPrintRequest(JobTicket jobTicket, List<Printer> unavailablePrinters, string jobInfoReceivedUserName);

        Task PersistLastUsedPrinter(Printer printer);
    }
}
