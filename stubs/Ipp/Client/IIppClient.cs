// Stand-in for the IPP client library (not public): queries a printer over IPP (job attributes: null when the printer does not give them).
using System.Threading.Tasks;

namespace Ipp.Client
{
    public interface IIppClient
    {
        Task<IppPrinterAttributes> GetPrinterAttributes(string printerUri);
        Task<IppJobAttributes> GetJobAttributes(string printerUri, int jobId, string userName);
    }
}
