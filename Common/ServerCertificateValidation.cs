using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace Common
{
    public static class ServerCertificateValidation
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Accepts the certificate only when there are no policy errors. Any error is logged with
        /// the subject, which may be null, and the certificate is rejected.
        /// </summary>
        public static bool CertificateValidationSucceeded(SslPolicyErrors errors, X509Certificate certificate)
        {
            if (errors == SslPolicyErrors.None)
            {
                return true;
            }
            logger.Error($"Validation of server certificate [{certificate?.Subject}] failed with [{errors}].");
            return false;
        }
    }
}
