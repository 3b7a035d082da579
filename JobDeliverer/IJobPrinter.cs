/*
 * Declares a printer used in the order Initialize, then PrintBuffer for each data chunk, then
 * Finish, and a factory that builds a printer per request and later releases it.
 */
using Contracts;
using System;
using System.Threading.Tasks;

namespace JobDeliverer
{
    public interface IJobPrinter : IDisposable
    {
        bool CanSendJobSize { get; }

        Task<PrinterActionResult> Initialize(PrintRequest request, long? jobSize = null);
        Task PrintBuffer(byte[] buffer);
        Task<PrinterActionResult> Finish();
    }

    public interface IJobPrinterFactory
    {
        IJobPrinter Create(PrintRequest request);
        void Release(IJobPrinter component);
    }
}
