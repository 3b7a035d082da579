/*
 * Immutable outcome of a printer step (Initialize or Finish). The defaults describe success with
 * an empty message, zero pages and non-monochrome, which RawJobPrinter relies on when it passes
 * only a code.
 */
using Contracts;

namespace JobDeliverer
{
    public class PrinterActionResult
    {
        public readonly ResultCode ResultCode;
        public readonly string ErrorMessage;
        public readonly int PrintedPageCount;
        public readonly bool PrintedMonochrome;
        public PrinterActionResult(ResultCode resultCode = ResultCode.Ok, 
            string errorMessage = "",
            int printedPageCount = 0,
            bool printedMonochrome = false)
        {
            ResultCode = resultCode;
            ErrorMessage = errorMessage;
            PrintedPageCount = printedPageCount;
            PrintedMonochrome = printedMonochrome;
        }
    }
}
