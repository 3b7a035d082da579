using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;

namespace Services
{
  public class RicohConnector
  {
    public RicohConnector(IDeliveryConfiguration deliveryConfiguration)
    {
      this.deliveryConfiguration = deliveryConfiguration;
    }


    /// <summary>
    /// Any failure, including a non-200 response, is logged and yields the default id "0" instead
    /// of throwing.
    /// </summary>
    public async Task<string> GetUserId(JobTicket jobTicket, Printer printer)
    {
      try
      {
        var request = CreateRequest(printer);
        // Name and title are URL-encoded because the body is form-encoded. The jobId is always
        // sent as 0.
        var requestBody = $"jobId=0&username={WebUtility.UrlEncode(jobTicket.UserName)}&jobTitle={WebUtility.UrlEncode(jobTicket.JobTitle)}";

        // The body stream must be written and closed before the response is requested.
        await SendRequest(request, requestBody).ConfigureAwait(false);
        return await GetResponseText(request).ConfigureAwait(false);
      }
      catch (Exception exception)
      {
        logger.ErrorWithDump(exception, $"Error during requesting userId for printRequest [{jobTicket}].", deliveryConfiguration.DumpMemoryOnCrash);
      }

      return defaultUserId;
    }


    private static async Task SendRequest(HttpWebRequest request, string requestBody)
    {
      using (var requestData = new StreamWriter(await request.GetRequestStreamAsync().ConfigureAwait(false)))
      {
        await requestData.WriteAsync(requestBody).ConfigureAwait(false);
      }
    }


    private static HttpWebRequest CreateRequest(Printer printer)
    {
      // The MFP servlet listens on plain HTTP on port 8080 of the printer's host.
      var builder = new UriBuilder
      {
        Host = printer.HostName,
        Port = 8080,
        Path = "/sqet/OfflinePrintServlet",
        Scheme = "http"
      };

      var request = (HttpWebRequest)WebRequest.Create(builder.Uri);
      request.ContentType = "application/x-www-form-urlencoded";
      request.Method = "POST";

      return request;
    }


    private static async Task<string> GetResponseText(HttpWebRequest request)
    {
      using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
      {
        // Other statuses fall through to the exception below, which GetUserId turns into the
        // default id.
        if (response.StatusCode == HttpStatusCode.OK)
        {
          using (var responseData = new StreamReader(response.GetResponseStream()))
          {
            return await responseData.ReadToEndAsync().ConfigureAwait(false);
          }
        }
      }

      throw new InvalidDataException($"Http response from MFP on address [{request.Address}] is in invalid state.");
    }


    private readonly IDeliveryConfiguration deliveryConfiguration;

    private const string defaultUserId = "0";

    private readonly Logger logger = LogManager.GetCurrentClassLogger();
  }
}
