/*
 * A request to print one job for a user on a printer, with an offline flag, a direct print flag
 * and an optional queue of strings leading to the printing spooler. Json.NET builds it through the
 * constructor marked JsonConstructor, matching its parameters to the JSON fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Contracts
{
    public class PrintRequest
    {
        [JsonConstructor]
        public PrintRequest(string requestId, PrintJob printJob, User user, Printer printer, bool offline = false,
            Queue<string> pathToPrintingSpooler = null, bool isDirectPrint = false)
        {
            RequestId = requestId;
            PrintJob = printJob;
            User = user;
            Printer = printer;
            Offline = offline;
            PathToPrintingSpooler = pathToPrintingSpooler;
            IsDirectPrint = isDirectPrint;
        }

        /// <summary>
        /// Overload without the offline argument; it always passes offline as false.
        /// </summary>
        public PrintRequest(string requestId, PrintJob printJob, User user, Printer printer,
            Queue<string> pathToPrintingSpooler, bool isDirectPrint)
            : this(requestId, printJob, user, printer, false, pathToPrintingSpooler, isDirectPrint)
        {
        }

        public string RequestId { get; }

        public PrintJob PrintJob { get; }

        public User User { get; }

        public Printer Printer { get; }

        public bool Offline { get; }

        public Queue<string> PathToPrintingSpooler { get; }

        public bool IsDirectPrint { get; }

        public override string ToString()
        {
            // Joining the queue enumerates it from head to tail without dequeuing, so the path
            // stays unchanged; a null queue prints as empty.
            var path = PathToPrintingSpooler == null ? "" : string.Join(", ", PathToPrintingSpooler);
            return $"RequestId [{RequestId}], job [{PrintJob}], user [{User}], printer [{Printer}], offline [{Offline}], " +
                   $"path to printing spooler [{path}], direct print [{IsDirectPrint}]";
        }
    }
}
