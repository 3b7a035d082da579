/*
 * Records which job was printed for which user on which printer.
 */
namespace Contracts
{
    public class PrintReport
    {
        public PrintReport(PrintJob printJob, User user, Printer printer)
        {
            PrintJob = printJob;
            User = user;
            Printer = printer;
        }

        public PrintJob PrintJob { get; }

        public User User { get; }

        public Printer Printer { get; }

        /// <summary>
        /// Takes the job, user and printer of a request; its request id, offline flag, spooler path
        /// and direct print flag are dropped.
        /// </summary>
        public static PrintReport FromRequest(PrintRequest request)
        {
            return new PrintReport(request.PrintJob, request.User, request.Printer);
        }
    }
}
