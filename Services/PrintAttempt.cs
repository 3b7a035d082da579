/*
 * Pairs whether a printer was available with the task that produces the result of one print
 * attempt.
 */
using System.Threading.Tasks;
using Contracts;

namespace Services
{
    public class PrintAttempt
    {
        public bool IsPrinterAvailable;
        public Task<PrintResult> Printing;

        public PrintAttempt(bool isPrinterAvailable, Task<PrintResult> printing)
        {
            IsPrinterAvailable = isPrinterAvailable;
            Printing = printing;
        }
    }
}
