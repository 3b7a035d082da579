using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;
using Microsoft.Rest.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using SafeQ.Api.SpoolerController.Models;

namespace SafeQ.Api.SpoolerController
{
    public class SpoolerController : ServiceClient<SpoolerController>, ISpoolerController
    {
        private static readonly JsonSerializerSettings serializationSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        public SpoolerController(Uri baseUri, params DelegatingHandler[] handlers)
            : base(handlers)
        {
            BaseUri = baseUri;
        }

        public Uri BaseUri { get; }

        public async Task<HttpOperationResponse> GetHelloWithHttpMessagesAsync(Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
        {
            return await Send(HttpMethod.Get, "hello", null, customHeaders, cancellationToken).ConfigureAwait(false);
        }

        public async Task<HttpOperationResponse> SendAccountedPrintJobWithHttpMessagesAsync(IList<AccountedPrintJob> body, Dictionary<string, List<string>> customHeaders = null, CancellationToken cancellationToken = default)
        {
            if (body == null)
            {
                throw new ValidationException(ValidationRules.CannotBeNull, nameof(body));
            }

            var content = new StringContent(SafeJsonConvert.SerializeObject(body, serializationSettings), Encoding.UTF8, "application/json");
            var operation = await Send(HttpMethod.Post, "accountedPrintJobs", content, customHeaders, cancellationToken).ConfigureAwait(false);
            if (!operation.Response.IsSuccessStatusCode)
            {
                var responseContent = await operation.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var exception = new HttpOperationException($"Operation returned an invalid status code '{operation.Response.StatusCode}'")
                {
                    Request = new HttpRequestMessageWrapper(operation.Request, null),
                    Response = new HttpResponseMessageWrapper(operation.Response, responseContent)
                };
                operation.Dispose();
                throw exception;
            }

            return operation;
        }

        private async Task<HttpOperationResponse> Send(HttpMethod method, string path, HttpContent content, Dictionary<string, List<string>> customHeaders, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, new Uri(new Uri(BaseUri.AbsoluteUri.TrimEnd('/') + "/"), path)) { Content = content };
            if (customHeaders != null)
            {
                foreach (var header in customHeaders)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return new HttpOperationResponse { Request = request, Response = response };
        }
    }
}
