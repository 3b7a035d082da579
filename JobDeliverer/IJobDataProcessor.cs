using Common;
using Contracts;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JobDeliverer
{
    public interface IJobDataProcessor
    {
        Stream CreatePrintedJobFileIfNeeded(Guid jobId, bool calculateJobSizeBeforePrint, bool savePrintedJobFile);
        Task<long> GeneratePrintedJobDataToStream(PrintRequest request, Job job, IJobModifier modifier, Stream printedJobStream);

        /// <returns>
        /// Function returning Task which process job data.
        /// Warning: The result Function may not finish synchronously, therefore it is necessary to synchronize dispose against the processing.
        /// Warning: Function always disposes printedJobStream at the end - printed job data could be already written to stream by modifier so it is necessary to clean it.
        /// </returns>
        Func<Func<byte[], Task>, Task> GetDataSendingMethod(
            PrintRequest request,
            Job job,
            bool calculateJobSizeBeforePrint,
            bool savePrintedJobFile,
            IJobModifier modifier,
            IJobDeliveryProgressSource jobDeliveryProgressSource,
            Stream printedJobStream = null);
    }
}
