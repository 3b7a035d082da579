/*
 * Serves an HTTP API and answers most calls by passing the raw request body on to a remote service
 * and returning its raw reply. The remote service name is the request path. A few endpoints are
 * answered locally instead: the redacted configuration, controller and spooler IP lists, and the
 * cached devices, each serialized as JSON. The injected location configuration decides how some of
 * them behave. At a spooling location, the spooler IP and roaming-controller endpoints reply from
 * the server cache, and ping is answered locally with a disk-space check. Elsewhere, ping is
 * forwarded like the other calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Common;
using Configuration;
using Contracts;
using JobStores;
using NLog;
using RemoteProxies;

namespace Services
{
    public class HttpServiceController : ApiController
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        protected ICommunicationClient communicationClient;
        private readonly IServerCache cache;
        private readonly IConfiguration configuration;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IJobStore jobStore;
        private readonly ILocationConfiguration locationConfiguration;

        public HttpServiceController(IConfiguration configuration, ICommunicationClient communicationClient,
            ILocationConfiguration locationConfiguration,
            IConfigurationProvider configurationProvider, IServerCache cache, IJobStore jobStore)
        {
            this.configuration = configuration;
            this.communicationClient = communicationClient;
            this.locationConfiguration = locationConfiguration;
            this.configurationProvider = configurationProvider;
            this.cache = cache;
            this.jobStore = jobStore;
        }

        /// <summary>
        /// Every route listed here goes through the same forwarding, so a new remote operation can
        /// be exposed by adding one more Route attribute.
        /// </summary>
        [HttpPost]
        [Route("JobsService.JobWasPrinted")]
        [Route("JobsService.JobIsPrinting")]
        [Route("JobsService.ReceiveJob")]
        [Route("JobsService.Receive3DJob")]
        [Route("AuthorizationService.AuthorizeByGuid")]
        [Route("AuthenticationService.AuthenticateUserByUsernameAndPassword")]
        [Route("AuthenticationService.AuthenticateByCardNumber")]
        [Route("AuthenticationService.AuthenticateByUserPin")]
        [Route("UserService.checkUserExists")]
        [Route("BillingCodeService.loadRootBillingCodes")]
        [Route("BillingCodeService.loadBillingCodeById")]
        [Route("BillingCodeService.selectBillingCode")]
        [Route("BillingCodeService.loadRecentlyUsedBillingCodes")]
        [Route("BillingCodeService.searchBillingCodes")]
        [Route("IMSService.authorizeFsp")]
        [Route("DiscoveryService.getDiscoveredNetworkEntries")]
        [Route("ConfigurationService.getSpocGuid")]
        [Route("JobsService.GetJobList")]
        public Task<HttpResponseMessage> ForwardRequest()
        {
            // Route template becomes the remote service name, so a request to
            // "/JobsService.ReceiveJob" is forwarded as "JobsService.ReceiveJob".
            var serviceName = Request.RequestUri.LocalPath.TrimStart('/');
            logger.Debug("Received a request [" + Request.RequestUri.AbsoluteUri + "].");

            return ForwardRequest(serviceName);
        }

        private async Task<HttpResponseMessage> ForwardRequest(string service)
        {
            // Request body is passed on as raw bytes, without being parsed or checked, and the
            // reply bytes are returned unchanged.
            var requestContent = await Request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var response = await communicationClient.TryRequest<byte[], byte[]>(service, requestContent).ConfigureAwait(false);
            logger.Debug($"Request for service [{service}] ended with status [{response.Status}].");
            
            HttpResponseMessage responseMessage;
            if (response.Status == ResponseStatus.Succeeded)
            {
                responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                responseMessage.Content = new ByteArrayContent(response.Data);
            }
            else
            {
                // Every status other than Succeeded is reported as 400 with no body, so the caller
                // cannot tell one remote failure from another.
                responseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
            }
            return responseMessage;
        }

        [HttpPost]
        [Route("ConfigurationService.getConfigurationAsMap")]
        public HttpResponseMessage GetConfiguration()
        {
            // Redacted configuration is what gets both logged and returned here.
            var configuration = configurationProvider.GetRedactedConfiguration();
            logger.Trace("Received a request for configuration, replying with [" +
                         string.Join(",", configuration.Select(x => x.Key + "=" + x.Value).ToArray()) + "].");

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(configuration))
            };
        }

        /// <summary>
        /// IP sources are tried in order: at a spooling location the cached controller IPs,
        /// otherwise the configured spooler addresses if there are any, otherwise this machine's
        /// own local IPs.
        /// </summary>
        [HttpPost]
        [Route("ConfigurationService.GetServerSpoolerIPs")]
        public HttpResponseMessage GetServerSpoolerIPs()
        {
            // If configured Spooler IpAddresses exist, reply with them.
                      
            string[] ips = locationConfiguration.Current.Spooling
                               ? cache.ControllerIps
                               : configuration.ServerSpoolerAddresses.Any()
                                   ? configuration.ServerSpoolerAddresses
                                   : CurrentPlatform.GetLocalIps();

            logger.Debug("Received a request for server spooler Ips, replying with [" + string.Join(", ", ips) + "].");
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(ips))
            };
        }

        [HttpPost]
        [Route("ConfigurationService.getNearRoamingControllerIPs")]
        public HttpResponseMessage GetNearRoamingControllerIPs()
        {
            Location location = locationConfiguration.Current;
            if (location.Spooling)
            {
                logger.Debug("Received request for server spooler Ips, replying with [" +
                             string.Join(", ", cache.ControllerIps) + "].");
            }

            // Outside a spooling location this returns an empty JSON array rather than an error.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(
                    location.Spooling ? cache.ControllerIps : new string[0]))
            };
        }

        [HttpPost]
        [Route("DeviceService.loadAllDevicesWithDirectQueues")]
        public async Task<HttpResponseMessage> LoadAllDevicesWithDirectQueues()
        {
            // Devices come from the server cache, not from a forwarded request.
            var devices = await cache.GetDevices().ConfigureAwait(false);
            logger.Debug("Received request for devices, replying with [" + string.Join(", ", devices) + "].");

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(devices))
            };
        }

        [Route("ping")]
        [HttpPost]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> Ping()
        {
            // Message is built inside a lambda so that the remote address is only looked up when
            // the message is actually logged.
            logger.Debug(() => $"Received request for ping from [{GetRemoteIpAddress()}].");
            
            if (locationConfiguration.Current.Spooling)
            {
                // Free disk space is checked only when this instance is configured as a server;
                // otherwise a spooling location always answers true.
                if (configuration.IsServer && !jobStore.HasAvailableDiskSpace())
                {
                    // Every ping reply carries the Access-Control-Allow-Origin "*" header, so that
                    // pages from other origins can read the result.
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                    {
                        ReasonPhrase = "Not enough free disk space",
                        Headers = { { "Access-Control-Allow-Origin", "*" } }
                    };
                }

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(true)),
                    Headers = { { "Access-Control-Allow-Origin", "*" } }
                };
            }

            // Without a spooling location, ping is forwarded to the remote "ping" service with the
            // incoming request body.
            var result = await ForwardRequest("ping").ConfigureAwait(false);

            // A failed forward still returns 200, with the JSON value false, so callers read
            // reachability from the body and not from the status code.
            var content = result.IsSuccessStatusCode
                              ? result.Content
                              : new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(false));

            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = content,
                Headers = { { "Access-Control-Allow-Origin", "*" } }
            };
        }

        private const string OWIN_CONTEXT = "MS_OwinContext";

        private string GetRemoteIpAddress()
        {
            // Remote address is available only when the OWIN host has placed its context under
            // this key; otherwise "unavailable" is logged.
            if (!Request.Properties.ContainsKey(OWIN_CONTEXT)) return "unavailable";
            
            var context = (Microsoft.Owin.OwinContext) Request.Properties[OWIN_CONTEXT];
            return context?.Request.RemoteIpAddress ?? "unavailable";
        }
    }
}
