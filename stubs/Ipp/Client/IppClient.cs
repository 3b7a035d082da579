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
            var response = await Send(printerUri, GetPrinterAttributesOperation.CreateIppMessage(printerUri, ippVersion)).ConfigureAwait(false);
            if (response.StatusCode == null || !response.StatusCode.Value.IsSuccessful())
            {
                throw new InvalidOperationException($"Get-Printer-Attributes on [{printerUri}] returned IPP status [{response.StatusCode}].");
            }

            return IppPrinterAttributes.FromAttributes(response.PrinterAttributes);
        }

        public async Task<IppJobAttributes> GetJobAttributes(string printerUri, int jobId, string userName)
        {
            var response = await Send(printerUri, GetJobAttributesOperation.CreateIppMessage(printerUri, jobId, userName, ippVersion)).ConfigureAwait(false);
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
