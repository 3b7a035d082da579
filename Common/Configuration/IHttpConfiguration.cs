/*
 * HTTP client and server settings, served by Settings like the other sections.
 */
using System;
using System.Net;

namespace Configuration
{
    public interface IHttpConfiguration : IConfigurationSection
    {
        /// <summary>
        /// Parsed with a case-insensitive Enum.Parse, which accepts comma-separated flags such as
        /// "Tls11, Tls12".
        /// </summary>
        SecurityProtocolType HttpSecurityProtocols { get; }
        bool IgnoreCertificateChainError { get; }
        int MaxConnections { get; }
        bool Secure { get; }
        int SpoolerPort { get; }
        TimeSpan Timeout { get; }
        bool Compression { get; }
        int BufferSize { get; }
    }
}
