/*
 * Settings used when receiving jobs: billing code cache lifetime and LPR text encoding.
 */
using System;
using System.Text;

namespace Configuration
{
    public interface IReceiveConfiguration : IConfigurationSection
    {
        TimeSpan BillingCodesCacheExpiration { get; }
        /// <summary>
        /// Read by name through Encoding.GetEncoding, for example "utf-8".
        /// </summary>
        Encoding LprEncoding { get; }
    }
}
