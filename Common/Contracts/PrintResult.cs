/*
 * Outcome of printing one job: result code and message, the report of what was printed, page
 * count, the spooler host and its mode, and whether output was monochrome. All values are set once
 * in the constructor.
 */
using System;

namespace Contracts
{
    public class PrintResult
    {
        public PrintResult(string requestId, Guid jobGuid, ResultCode resultCode, string message, PrintReport printReport,
            int printedPageCount, string spoolerHostName, SpoolerMode spoolerMode, bool printedMonochrome)
        {
            RequestId = requestId;
            JobGuid = jobGuid;
            ResultCode = resultCode;
            Message = message;
            PrintReport = printReport;
            PrintedPageCount = printedPageCount;
            SpoolerHostName = spoolerHostName;
            SpoolerMode = spoolerMode;
            PrintedMonochrome = printedMonochrome;
        }

        public string RequestId { get; }

        public Guid JobGuid { get; }

        public ResultCode ResultCode { get; }

        public string Message { get; }

        public PrintReport PrintReport { get; }

        public int PrintedPageCount { get; }

        public string SpoolerHostName { get; }

        public SpoolerMode SpoolerMode { get; }

        public bool PrintedMonochrome { get; }

        /// <summary>
        /// The print report is left out of the text form.
        /// </summary>
        public override string ToString()
        {
            return $"RequestId [{RequestId}], JobGuid [{JobGuid}], result [{ResultCode}], message [{Message}], " +
                   $"printed pages [{PrintedPageCount}], spooler [{SpoolerHostName}] in [{SpoolerMode}] mode, printed monochrome [{PrintedMonochrome}]";
        }
    }
}
