/*
 * Sends POST requests to a remote spooler service and turns the HTTP replies into Response
 * objects. The constructor sets process-wide TLS, certificate-check and connection-limit settings,
 * and builds the base Address from the configured scheme and port. Every call goes through
 * GetResponse, which creates the request in CreateRequest, signs it in AuthorizeRequest and sends
 * it. If the server answers 401, GetResponse reads the authentication settings from a response
 * header, keeps them in shared state and retries once, so later requests carry a token. Stream
 * payloads can be gzip-compressed on the fly by GZipStreamContent.
 */
namespace RemoteProxies
{
    using Common;
    using Common.Extensions;
    using Configuration;
    using Contracts;
    using DocumentStore;
    using Newtonsoft.Json;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    public class HttpClient
    {
        /// <summary>
        /// One logger is shared by every instance of this class.
        /// </summary>
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        protected readonly IHttpConfiguration httpConfiguration;
        private readonly IDataSerializer dataSerializer;
        private readonly IUiProxy uiProxy;
        /// <summary>
        /// Stays null until a 401 reply supplies settings, and while it is null requests go out
        /// with no Authorization header; a later 401 replaces it.
        /// </summary>
        private HttpAuthenticationConfiguration httpAuthenticationConfiguration;
        /// <summary>
        /// 0 until the UI proxy has been started, then 1; it is changed only through Interlocked so
        /// the UI starts at most once.
        /// </summary>
        private int clientProxyStarted;

        public HttpClient(IHttpConfiguration httpConfiguration, IDataSerializer dataSerializer, IUiProxy uiProxy, string address)
        {
            // ServicePointManager settings are static, so each new instance overwrites them for
            // the whole process.
            ServicePointManager.SecurityProtocol = httpConfiguration.HttpSecurityProtocols;

            if (httpConfiguration.IgnoreCertificateChainError)
            {
                // Accepts a certificate that has no errors or that has only chain errors; a name
                // mismatch or a missing certificate is still rejected.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
            }
            else
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => ServerCertificateValidation.CertificateValidationSucceeded(errors, certificate);
            }

            ServicePointManager.DefaultConnectionLimit = httpConfiguration.MaxConnections;

            this.httpConfiguration = httpConfiguration;
            this.dataSerializer = dataSerializer;
            this.uiProxy = uiProxy;
            var scheme = httpConfiguration.Secure ? "https" : "http";
            Address = new Uri($"{scheme}://{address}:{httpConfiguration.SpoolerPort}/");
        }

        public Uri Address { get; }

        /// <summary>
        /// Returns true only if the "ping" request finishes within the Before(timeout) check and
        /// the reply is both successful and carries true; any exception is logged at trace level
        /// and gives false.
        /// </summary>
        public async Task<bool> CheckAvailability(TimeSpan timeout)
        {
            try
            {
                var ping = this.SendRequest<bool, bool>("ping", true);
                return await ping.Before(timeout).ConfigureAwait(false) && ping.Result.IsSuccess && ping.Result.Data;
            }
            catch (Exception)
            {
                logger.Trace($"[{Address}] is not reachable.");
            }

            return false;
        }

        /// <summary>
        /// Sends without reading a reply body and maps the HTTP status code to ResponseStatus; any
        /// exception, including a timeout, becomes CouldNotSend.
        /// </summary>
        public virtual async Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            try
            {
                var response = await this.GetResponse(service, requestData, headers).ConfigureAwait(false);
                return new Response((ResponseStatus)response.StatusCode);
            }
            catch (Exception e)
            {
                logger.Warn($"Unable to send message to [{Address}/{service}], error message:[{e.Message}].");
                return new Response(ResponseStatus.CouldNotSend);
            }
        }

        /// <summary>
        /// Uses a new System.Net.Http.HttpClient for each call, with the configured timeout. On a
        /// 401 it calls itself once with handleUnauthorized false, so at most two requests are sent
        /// even if the second also returns 401. The retry rebuilds the request, because an
        /// HttpRequestMessage cannot be sent twice.
        /// </summary>
        private async Task<HttpResponseMessage> GetResponse<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers, bool handleUnauthorized = true)
        {
            using (var httpClient = new System.Net.Http.HttpClient { Timeout = httpConfiguration.Timeout })
            {
                var request = await CreateRequest(service, requestData, headers).ConfigureAwait(false);
                var response = await httpClient.SendAsync(request).ConfigureAwait(false);

                var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized;
                if (unauthorized && handleUnauthorized)
                {
                    // Must run before the retry, since CreateRequest on the retry reads this field
                    // in AuthorizeRequest to add the token.
                    httpAuthenticationConfiguration = GetAuthenticationConfiguration(response);
                    response = await GetResponse(service, requestData, headers, false).ConfigureAwait(false);
                }

                return response;
            }
        }

        /// <summary>
        /// Always builds a POST to Address plus the service name and sets the content before
        /// AddHeadersToRequest, so headers named "Content..." always have content to attach to.
        /// </summary>
        private async Task<HttpRequestMessage> CreateRequest<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Address}{service}");
            await AuthorizeRequest(request).ConfigureAwait(false);
            logger.Debug($"Requesting [{Address}/{service}].");

            if (typeof(TRequest) == typeof(Stream))
            {
                // && binds tighter than ||: the stream is sent uncompressed if the caller's
                // headers already include the GZip value or if compression is turned off;
                // otherwise it is wrapped in GZipStreamContent.
                if (headers != null && headers.ContainsValue(HttpConstants.GZip) || !httpConfiguration.Compression)
                {
                    request.Content = new StreamContent(requestData as Stream, httpConfiguration.BufferSize);
                }
                else
                {
                    request.Content = new GZipStreamContent(requestData as Stream, httpConfiguration.BufferSize);
                }
            }
            else
            {
                // Every payload that is not a Stream, including primitives such as the ping's
                // bool, goes through the data serializer as a byte array.
                request.Content = new ByteArrayContent(dataSerializer.Serialize(requestData));
            }


            AddHeadersToRequest(request, headers);
            return request;
        }

        /// <summary>
        /// A 503 or any exception gives CouldNotSend with the default reply. Other non-success
        /// codes give the default reply with the code cast to ResponseStatus. Only a success status
        /// reads the body and deserializes it as TReply.
        /// </summary>
        public async Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null)
        {
            HttpResponseMessage response;
            try
            {
                response = await this.GetResponse(service, requestData, headers).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    return CouldNotSend(default(TReply), service, "Service Unavailable");
                }
            }
            catch (Exception e)
            {
                return CouldNotSend(default(TReply), service, e.Message);
            }

            if (!response.IsSuccessStatusCode)
            {
                logger.Error($"Request to [{Address}/{service}] was not successful. Response status code: [{response.StatusCode}]");
                return new Response<TReply>(default(TReply), (ResponseStatus)response.StatusCode);
            }

            var dataAsBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

            return new Response<TReply>(dataSerializer.Deserialize<TReply>(dataAsBytes), (ResponseStatus)response.StatusCode);
        }

        private Response<TReply> CouldNotSend<TReply>(TReply reply, string serviceName, string errorMessage)
        {
            logger.Warn($"Unable to send request to [{Address}/{serviceName}], error message:[{errorMessage}]");
            return new Response<TReply>(reply, ResponseStatus.CouldNotSend);
        }

        /// <summary>
        /// A null dictionary adds nothing. Keys starting with "Content" are also placed on the
        /// content headers, because HttpClient keeps those apart from request headers.
        /// </summary>
        private static void AddHeadersToRequest(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }

            foreach (var kvp in headers)
            {
                if (kvp.Key.StartsWith("Content"))
                {
                    request.Content.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
                }

                request.Headers.TryAddWithoutValidation(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Expects the "Authentication-Configuration" header to hold Base64-encoded JSON. With no
        /// such header it logs and returns null, so the retry is sent without authorization.
        /// </summary>
        private static HttpAuthenticationConfiguration GetAuthenticationConfiguration(HttpResponseMessage response)
        {
            var header = response.Headers.FirstOrDefault(h => h.Key == "Authentication-Configuration");
            if (header.Value == null)
            {
                logger.Error("Unable to obtain authentication configuration.");
                return null;
            }

            return JsonConvert.DeserializeObject<HttpAuthenticationConfiguration>(header.Value.FirstOrDefault().Base64Decode(), new JsonSerializerSettings().IgnoreDictionaryKeys());
        }

        private async Task AuthorizeRequest(HttpRequestMessage request)
        {
            if (httpAuthenticationConfiguration == null)
            {
                return;
            }

            // Only the first caller starts the UI. Every caller then blocks on UiHasConnected,
            // when it is set, so no token is requested before the UI has connected.
            if(Interlocked.Exchange(ref clientProxyStarted, 1) == 0)
            {
                uiProxy.StartAndWaitForUi();
            }
            uiProxy.UiHasConnected?.Wait();

            // retrieve authentication token from provider to authenticate request
            var authenticationToken = await uiProxy.GetAuthenticationToken(httpAuthenticationConfiguration).ConfigureAwait(false);
            request.Headers.TryAddWithoutValidation("Authorization", authenticationToken);
        }
    }

    /// <summary>
    /// HttpContent that gzip-compresses a source stream while it is written to the request, without
    /// buffering the whole result.
    /// </summary>
    internal class GZipStreamContent : HttpContent
    {
        private readonly Stream content;
        private readonly int bufferSize;

        public GZipStreamContent(Stream content, int bufferSize)
        {
            this.content = content;
            this.bufferSize = bufferSize;
            Headers.ContentEncoding.Add(HttpConstants.GZip);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // Rewinds seekable sources so the whole stream is sent even if it was read before. A
            // non-seekable source is sent from its current position.
            if (content.CanSeek)
            {
                content.Position = 0;
            }

            // leaveOpen is true so disposing the gzip wrapper does not close the transport stream
            // owned by HttpClient.
            var gZipStream = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Fastest, true);

            // The gzip stream is disposed only after the copy ends, which writes the gzip trailer.
            // GetResult then rethrows any copy error, so the send fails instead of finishing with
            // a cut-off body.
            return content.Copy(gZipStream, bufferSize).ContinueWith(task =>
            {
                gZipStream.Dispose();
                task.GetAwaiter().GetResult();
            });
        }

        /// <summary>
        /// Reporting no known length makes HttpClient send the compressed body without a
        /// Content-Length header.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }
    }
}
