/*
 * A print request for 3D jobs; every argument, defaults included, goes unchanged to the base
 * constructor.
 */
using System.Collections.Generic;

namespace Contracts
{
    public class PrintRequest3D : PrintRequest
    {
        public PrintRequest3D(string requestId, PrintJob printJob, User user, Printer printer, bool offline = false,
            Queue<string> pathToPrintingSpooler = null, bool isDirectPrint = false)
            : base(requestId, printJob, user, printer, offline, pathToPrintingSpooler, isDirectPrint)
        {
        }
    }
}
