/*
 * Sends IPP jobs over HTTPS by overriding the transport scheme and attaching a certificate
 * validation callback to each web request it creates. The callback accepts any printer certificate
 * when the delivery configuration says to ignore MFD certificate errors, and otherwise defers to
 * ServerCertificateValidation.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Common;
using Configuration;
using Ipp.Client;
using NLog;
using System.Net;
using System.Net.Cache;

namespace JobDeliverer
{
    public class IppsJobPrinter : IppJobPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override string TransportProtocol => "https";

        public IppsJobPrinter(IIppClient ippClient, IDeliveryConfiguration deliveryConfiguration) :base(ippClient, deliveryConfiguration)
        {
        }

        protected override WebRequest CreateWebRequest(string printerUri)
        {
            var request = base.CreateWebRequest(printerUri);
            if (deliveryConfiguration.IgnoreIppsMfdCertificateErrors)
            {
                logger.Warn("[IgnoreIppsMfdCertificateErrors] configuration option enabled. MFD certificate validation will be suppressed.");
            }
            if (request is HttpWebRequest webRequest)
            {
                // The flag is read each time a certificate is checked, not when the request is
                // built. The callback is set on this request only, and requests that are not
                // HttpWebRequest get none.
                webRequest.ServerCertificateValidationCallback =
                    delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        return deliveryConfiguration.IgnoreIppsMfdCertificateErrors ||
                               ServerCertificateValidation.CertificateValidationSucceeded(errors, certificate);
                    };
            }
            return request;
        }

        protected override void Dispose(bool disposing)
        {
            // Base disposal runs only for explicit disposal, not on the finalizer path.
            if (!disposing)
            {
                return;
            }

            base.Dispose(disposing);
        }
    }
}
