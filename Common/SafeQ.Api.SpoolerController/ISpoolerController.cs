using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Rest;
using SafeQ.Api.SpoolerController.Models;

namespace SafeQ.Api.SpoolerController
{
    /// <summary>
    /// The REST API of the Controller on this machine.
    /// </summary>
    public interface ISpoolerController
    {
        /// <summary>
        /// GET hello: answers while the Controller runs. A status code that is not a success is not thrown.
        /// </summary>
        Task<HttpOperationResponse> GetHelloWithHttpMessagesAsync();

        /// <summary>
        /// POST accountedPrintJobs: the accounting of printed jobs. Throws HttpOperationException unless it succeeds.
        /// </summary>
        Task<HttpOperationResponse> SendAccountedPrintJobWithHttpMessagesAsync(IList<AccountedPrintJob> body);
    }
}
