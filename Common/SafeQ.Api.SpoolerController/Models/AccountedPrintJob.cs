/*
 * Accounting record of one finished print job: its status, title, id, user, device and sheet
 * counts per paper format, sent as the body of the accounting POST.
 */
using System.Collections.Generic;

namespace SafeQ.Api.SpoolerController.Models
{
    public class AccountedPrintJob
    {
        public AccountedPrintJob(JobStatus status, string jobTitle, long jobId, string userName, long deviceId, IList<PaperFormatDto> paperFormats)
        {
            Status = status;
            JobTitle = jobTitle;
            JobId = jobId;
            UserName = userName;
            DeviceId = deviceId;
            PaperFormats = paperFormats;
        }

        public JobStatus Status { get; }

        public string JobTitle { get; }

        public long JobId { get; }

        public string UserName { get; }

        public long DeviceId { get; }

        public IList<PaperFormatDto> PaperFormats { get; }

        /// <summary>
        /// Renders for example as "Job [7] [report] of [user] on device [3]: Completed, A4 x 2
        /// sheets: color 2".
        /// </summary>
        public override string ToString()
        {
            return $"Job [{JobId}] [{JobTitle}] of [{UserName}] on device [{DeviceId}]: {Status}, {string.Join(", ", PaperFormats)}";
        }
    }
}
