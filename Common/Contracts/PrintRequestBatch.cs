/*
 * A request to print several jobs for one user on one printer, with a spooler path and a direct
 * print flag but no offline flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace Contracts
{
    public class PrintRequestBatch
    {
        public PrintRequestBatch(string requestId, IEnumerable<PrintJob> printJobs, User user, Printer printer,
            IEnumerable<string> pathToPrintingSpooler, bool isDirectPrint)
        {
            RequestId = requestId;
            // Job and path sequences are kept as given; a lazy sequence is enumerated again each
            // time it is read, ToString included.
            PrintJobs = printJobs;
            User = user;
            Printer = printer;
            PathToPrintingSpooler = pathToPrintingSpooler;
            IsDirectPrint = isDirectPrint;
        }

        public string RequestId { get; }

        public IEnumerable<PrintJob> PrintJobs { get; }

        public User User { get; }

        public Printer Printer { get; }

        public IEnumerable<string> PathToPrintingSpooler { get; }

        public bool IsDirectPrint { get; }

        public override string ToString()
        {
            // Jobs are separated by semicolons and path entries by commas; null sequences print as
            // empty.
            var jobs = PrintJobs == null ? "" : string.Join("; ", PrintJobs.Select(j => j.ToString()));
            var path = PathToPrintingSpooler == null ? "" : string.Join(", ", PathToPrintingSpooler);
            return $"RequestId [{RequestId}], jobs [{jobs}], user [{User}], printer [{Printer}], " +
                   $"path to printing spooler [{path}], direct print [{IsDirectPrint}]";
        }
    }
}
