// Stand-in for the IPP client library (not public): the printer attributes the spooler reads.
using System.Collections.Generic;
using System.Linq;
using Ipp.Core;
using Ipp.Core.Printers.Enums;

namespace Ipp.Client
{
    public class IppPrinterAttributes
    {
        public IEnumerable<OperationId> OperationsSupported { get; set; } = Enumerable.Empty<OperationId>();

        public bool? ColorSupported { get; set; }

        public IEnumerable<string> OutputModeSupported { get; set; }

        public IEnumerable<string> PrintColorModeSupported { get; set; }

        public PrinterState? PrinterState { get; set; }

        public bool? PrinterIsAcceptingJobs { get; set; }

        public int QueuedJobCount { get; set; } = -1;

        internal static IppPrinterAttributes FromAttributes(List<IppAttribute> attributes)
        {
            var result = new IppPrinterAttributes();
            foreach (var attribute in attributes)
            {
                var value = attribute.Values[0];
                switch (attribute.Name)
                {
                    case "operations-supported":
                        result.OperationsSupported = attribute.Values.OfType<int>().Select(v => (OperationId)v).ToList();
                        break;
                    case "color-supported" when value is bool colorSupported:
                        result.ColorSupported = colorSupported;
                        break;
                    case "output-mode-supported":
                        result.OutputModeSupported = attribute.Values.OfType<string>().ToList();
                        break;
                    case "print-color-mode-supported":
                        result.PrintColorModeSupported = attribute.Values.OfType<string>().ToList();
                        break;
                    case "printer-state" when value is int printerState:
                        result.PrinterState = (PrinterState)printerState;
                        break;
                    case "printer-is-accepting-jobs" when value is bool acceptingJobs:
                        result.PrinterIsAcceptingJobs = acceptingJobs;
                        break;
                    case "queued-job-count" when value is int queuedJobCount:
                        result.QueuedJobCount = queuedJobCount;
                        break;
                }
            }

            return result;
        }
    }
}
