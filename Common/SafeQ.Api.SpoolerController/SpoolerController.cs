/*
 * HTTP client for the local controller's REST API, built on ServiceClient, which owns the
 * HttpClient and its handler chain. Each call builds a request against the base URI and wraps the
 * request and response in an HttpOperationResponse; disposing that releases both. The hello call
 * returns any status as it is. The accounting call posts camel-cased JSON and turns a status that
 * is not a success into an HttpOperationException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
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
        /// <summary>
        /// Property names become camelCase, enums are written as their names (Status as
        /// "Completed"), and null properties are left out of the JSON.
        /// </summary>
        private static readonly JsonSerializerSettings serializationSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() },
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly Uri baseUri;

        /// <summary>
        /// The handlers go to ServiceClient, which chains them in front of the actual HTTP send.
        /// </summary>
        public SpoolerController(Uri baseUri, params DelegatingHandler[] handlers)
            : base(handlers)
        {
            this.baseUri = baseUri;
        }

        public async Task<HttpOperationResponse> GetHelloWithHttpMessagesAsync()
        {
            return await Send(HttpMethod.Get, "hello", null).ConfigureAwait(false);
        }

        public async Task<HttpOperationResponse> SendAccountedPrintJobWithHttpMessagesAsync(IList<AccountedPrintJob> body)
        {
            var content = new StringContent(SafeJsonConvert.SerializeObject(body, serializationSettings), Encoding.UTF8, "application/json");
            var operation = await Send(HttpMethod.Post, "accountedPrintJobs", content).ConfigureAwait(false);
            // A status that is not a success is thrown only here; the hello call leaves checking
            // to the caller.
            if (!operation.Response.IsSuccessStatusCode)
            {
                // The body is read before disposing, so the exception still carries the server's
                // answer.
                var responseContent = await operation.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var exception = new HttpOperationException($"Operation returned an invalid status code '{operation.Response.StatusCode}'")
                {
                    Request = new HttpRequestMessageWrapper(operation.Request, null),
                    Response = new HttpResponseMessageWrapper(operation.Response, responseContent)
                };
                // The operation is disposed before throwing, because the caller never receives it
                // to dispose.
                operation.Dispose();
                throw exception;
            }

            return operation;
        }

        private async Task<HttpOperationResponse> Send(HttpMethod method, string path, HttpContent content)
        {
            // path is resolved relative to baseUri by URI rules: a base ending in "/api/" gives
            // "/api/hello", while "/api" without the slash gives "/hello".
            var request = new HttpRequestMessage(method, new Uri(baseUri, path)) { Content = content };
            // No cancellation token is passed; transport failures and timeouts from SendAsync
            // reach the caller unchanged.
            var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            return new HttpOperationResponse { Request = request, Response = response };
        }
    }
}
