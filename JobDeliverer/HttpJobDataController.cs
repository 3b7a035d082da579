/*
 * Serves a stored job's data over HTTP GET once the caller is authenticated from the Authorization
 * header and confirmed as the job's owner. The job is run through a job modifier into a temporary
 * file, and that file is then streamed back as the response body. The temporary file is deleted on
 * each early exit, and on success it is deleted when the response stream is closed.
 * AuthenticateUser decodes a Base64 payload and hands the check to the user server.
 * WriteModifiedJobToStream builds the print request that the modifier needs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Common;
using Configuration;
using Contracts;
using JobStores;
using NLog;
using RemoteProxies;

namespace JobDeliverer
{
    public class HttpJobDataController : ApiController
    {
        private readonly IJobStore jobStore;
        private readonly IJobModifierFactory jobModifierFactory;
        private readonly IUserServer userServer;
        private readonly IConfiguration configuration;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public HttpJobDataController(IJobStore jobStore, IJobModifierFactory jobModifierFactory, IUserServer userServer, IConfiguration configuration)
        {
            this.jobStore = jobStore;
            this.jobModifierFactory = jobModifierFactory;
            this.userServer = userServer;
            this.configuration = configuration;
        }

        [HttpGet]
        [Route("JobData/{jobId}")]
        public async Task<HttpResponseMessage> JobData(Guid jobId)
        {
            logger.Info("Received request for downloading job data. ID: {0}", jobId);

            // Every failure inside AuthenticateUser, including a missing or malformed header,
            // arrives here as a non-Ok status rather than an exception, so each such case produces
            // 401.
            var authenticationResult = await AuthenticateUser().ConfigureAwait(false);
            if (authenticationResult.Status != AuthenticationStatus.Ok)
            {
                return Request.CreateResponse(HttpStatusCode.Unauthorized);
            }
            var username = authenticationResult.UserName;
            
            // This check comes before the temp file is created, so an unknown job leaves nothing
            // to clean up.
            if (!jobStore.Contains(jobId))
            {
                logger.Warn("Job does not exist on FSP.");
                return Request.CreateResponse(HttpStatusCode.NotFound);
            }

            // Path.GetTempFileName creates an empty file on disk. From here on every exit path
            // must remove it: the ownership and exception paths delete it explicitly, and the
            // success path relies on DeleteOnClose.
            var modifiedJobFilePath = Path.GetTempFileName();

            try
            {
                var jobInfo = await jobStore.Load<JobInfo>(jobId).ConfigureAwait(false);

                // The job is loaded before ownership is checked. An authenticated user who does
                // not own the job gets 401, the same status as a failed login.
                if (await userServer.UserIsJobOwner(username, jobId).ConfigureAwait(false))
                {
                    await WriteModifiedJobToStream(jobInfo, username, modifiedJobFilePath).ConfigureAwait(false);
                }
                else
                {
                    File.Delete(modifiedJobFilePath);
                    logger.Warn("Job owner of job {0} did not match the username of autheticaticated user.", jobId);
                    return Request.CreateResponse(HttpStatusCode.Unauthorized);
                }
            }
            catch
            {
                // The exception is rethrown after cleanup so the framework still sees the original
                // error.
                File.Delete(modifiedJobFilePath);
                throw;
            }

            var bufferSize = configuration.JobStreamingBufferSize;

            var response = Request.CreateResponse(HttpStatusCode.OK);
            // WriteModifiedJobToStream has already closed its handle, which matters because
            // FileShare.None would otherwise make this open fail. DeleteOnClose ties removal of
            // the temp file to disposal of the response content. The configured buffer size serves
            // both the file stream and StreamContent's copy buffer.
            response.Content = new StreamContent(new FileStream(modifiedJobFilePath, FileMode.Open, FileAccess.Read, 
                FileShare.None, bufferSize, FileOptions.DeleteOnClose), bufferSize);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return response;
        }

        /// <summary>
        /// Builds a print request from fixed printer and job values plus the stored job info, using
        /// the username for both User arguments. It then pipes the stored job stream through the
        /// modifier into the temp file, writing and flushing each produced buffer before the next
        /// one is awaited.
        /// </summary>
        private async Task WriteModifiedJobToStream(JobInfo jobInfo, string username, string modifiedJobFilePath)
        {
            var printJob = new PrintJob(1000, jobInfo.Id, jobInfo.Title, configuration.SpoolerId, new FinishingOptions(),
                new VendorSpecifics("1000", null));
            printJob.Apply(jobInfo);
            var printer = new Printer("", -1, PrinterVendor.Unknown, DeliveryMethod.Unknown, PrinterVendor.Unknown.ToString(),
                "", DeviceAccountingType.None, "utf-8", "secure", new[] {Tag.Monochrome});
            var user = new User(username, username);
            var printRequest = new PrintRequest("", printJob, user, printer);

            // OpenOrCreate opens the empty file made by GetTempFileName, so the final content is
            // exactly the modifier output, written from offset 0.
            using (var modifiedJobStream =
                new FileStream(modifiedJobFilePath, FileMode.OpenOrCreate))
            {
                using (var unmodifiedStream = jobStore.Open(jobInfo.Id))
                {
                    // The progress source is sized from jobInfo.Size. The modifier, the source
                    // stream and the output file are disposed innermost first, so the file is
                    // closed before JobData reopens it.
                    using (var modifier = jobModifierFactory.Create(printRequest,
                        new Job(jobInfo, unmodifiedStream), new JobDeliveryProgressSource(jobInfo.Size)))
                    {
                        await modifier.Modify(printRequest, unmodifiedStream, async buffer =>
                        {
                            await modifiedJobStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                            await
                                modifiedJobStream.FlushAsync().ConfigureAwait(false);
                        }).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Invalid input never throws out of this method: a missing header, an unknown scheme, an
        /// undecodable payload, an unsupported type and any exception raised in the try (including
        /// from the user server) all return failedAuthenticationResult. A non-Ok result from the
        /// user server is returned unchanged.
        /// </summary>
        private async Task<AuthenticationResult> AuthenticateUser()
        {
            var failedAuthenticationResult = new AuthenticationResult(AuthenticationStatus.Invalid, -1, "");
            var authorization = Request.Headers.Authorization;
            if (authorization == null)
            {
                logger.Warn("Authentication header was null");
                return failedAuthenticationResult;
            }

            // The scheme is matched case-insensitively against AuthenticationType names, so "card"
            // and "CARD" both select Card.
            if (!Enum.TryParse(authorization.Scheme, true, out AuthenticationType authenticationType))
            {
                logger.Warn("Authentication " + authorization.Scheme + " method was not recognzed.");
                return failedAuthenticationResult;
            }

            try
            {
                // The parameter is Base64 of UTF-8 text. A null parameter or invalid Base64 throws
                // into the catch below.
                var encodedPayload = authorization.Parameter;
                var decodedPayload =
                    System.Text.Encoding.UTF8.GetString(
                        Convert.FromBase64String(encodedPayload));

                AuthenticationResult authenticationResult;
                switch (authenticationType)
                {
                    // The whole decoded payload is sent as the card number.
                    case AuthenticationType.Card:
                        authenticationResult = await
                            userServer.Authenticate<UserCredentials>(
                                "AuthenticationService.AuthenticateByCardNumber", new UserCredentials()
                                {
                                    CardNumber = decodedPayload
                                }, false).ConfigureAwait(false);
                        break;
                    case AuthenticationType.Password:
                        // The payload is split at the first colon, so "user:pa:ss" gives the name
                        // "user" and the password "pa:ss". A payload with no colon makes IndexOf
                        // return -1, Substring then throws, and the catch returns the failed
                        // result.
                        var separatorPosition = decodedPayload.IndexOf(':');
                        var username = decodedPayload.Substring(0, separatorPosition);
                        var password = decodedPayload.Substring(separatorPosition + 1);
                        var userCredentials = new UserCredentials()
                        {
                            UserName = username,
                            Password = password
                        };
                        authenticationResult = await
                            userServer.Authenticate<UserCredentials>(
                                "AuthenticationService.AuthenticateUserByUsernameAndPassword",
                                userCredentials, false).ConfigureAwait(false);
                        break;
                    // This branch is reached for enum values that parse but have no branch above.
                    default:
                        logger.Warn($"Authentication type {authenticationType} is not supported.");
                        return failedAuthenticationResult;
                }
                return authenticationResult;

            }
            catch (Exception e)
            {
                logger.Warn(e, "Error occured when decoding the authentication header.");
                return failedAuthenticationResult;
            }
        }
    }
}
