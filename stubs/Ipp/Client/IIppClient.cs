// Stand-in for the IPP client library (not public): queries a printer over IPP.
using System.Threading.Tasks;

namespace Ipp.Client
{
    public interface IIppClient
    {
        Task<IppPrinterAttributes> GetPrinterAttributes(string printerUri);

        /// <summary>Returns null when the printer does not give the job's attributes.</summary>
        Task<IppJobAttributes> GetJobAttributes(string printerUri, int jobId, string userName);
    }
}
