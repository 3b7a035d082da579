// Stand-in for the maker's Ymq message-queue library (not public): TLS settings. The server takes its certificate
// by thumbprint from the named X509 store (LocalMachine, then CurrentUser).
namespace Ymq
{
    public class SecuritySettings
    {
        public SecuritySettings(string certificateThumbprint, string certificateStore, bool validateServerCertificateHost, Encryption encryption)
        {
            CertificateThumbprint = certificateThumbprint;
            CertificateStore = certificateStore;
            ValidateServerCertificateHost = validateServerCertificateHost;
            Encryption = encryption;
        }

        public string CertificateThumbprint { get; }

        public string CertificateStore { get; }

        public bool ValidateServerCertificateHost { get; }

        public Encryption Encryption { get; }
    }
}
