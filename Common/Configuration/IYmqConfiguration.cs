/*
 * Settings for the Ymq connection: encryption mode and certificate lookup.
 */
using Ymq;

namespace Configuration
{
    public interface IYmqConfiguration : IConfigurationSection
    {
        Encryption Encryption { get; }
        string CertificateThumbprint { get; }
        string CertificateStore { get; }
        bool ValidateServerCertificateHost { get; }
    }
}
