// Stand-in for the IPP client library (not public): Get-Printer-Attributes and Get-Job-Attributes over HTTP POST (application/ipp).
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Ipp.Client.Operations;
using Ipp.Core;
using Ipp.Core.Extensions;

namespace Ipp.Client
{
    public class IppClient : IIppClient
    {
        private const string ippVersion = "1.1";

        private readonly HttpClient httpClient;

        public IppClient(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<IppPrinterAttributes> GetPrinterAttributes(string printerUri)
        {
            var request = IppOperation.CreateRequest(OperationId.GetPrinterAttributes, printerUri, ippVersion);
            request.OperationAttributes.Add(new IppAttribute(IppTag.Keyword, "requested-attributes",
                "operations-supported", "color-supported", "output-mode-supported", "print-color-mode-supported",
                "printer-state", "printer-is-accepting-jobs", "queued-job-count"));
            var response = await Send(printerUri, request).ConfigureAwait(false);
            if (response.StatusCode == null || !response.StatusCode.Value.IsSuccessful())
            {
                throw new InvalidOperationException($"Get-Printer-Attributes on [{printerUri}] returned IPP status [{response.StatusCode}].");
            }

            return IppPrinterAttributes.FromAttributes(response.PrinterAttributes);
        }

        public async Task<IppJobAttributes> GetJobAttributes(string printerUri, int jobId, string userName)
        {
            var request = IppOperation.CreateRequest(OperationId.GetJobAttributes, printerUri, ippVersion);
            request.OperationAttributes.Add(new IppAttribute(IppTag.Integer, "job-id", jobId));
            request.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            request.OperationAttributes.Add(new IppAttribute(IppTag.Keyword, "requested-attributes",
                "job-state", "job-impressions", "job-impressions-completed"));
            var response = await Send(printerUri, request).ConfigureAwait(false);
            if (response.StatusCode == null || !response.StatusCode.Value.IsSuccessful())
            {
                return null;
            }

            return IppJobAttributes.FromAttributes(response.JobAttributes);
        }

        private async Task<IppMessage> Send(string printerUri, IppMessage request)
        {
            var body = new MemoryStream();
            await request.Serialize(body).ConfigureAwait(false);
            var content = new ByteArrayContent(body.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");

            using (var response = await httpClient.PostAsync(printerUri, content).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    return await IppMessage.Parse(stream).ConfigureAwait(false);
                }
            }
        }
    }
}
