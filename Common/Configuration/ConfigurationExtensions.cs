/*
 * Extension helpers used with the configuration interfaces: GetKey turns a property name into its
 * setting key, GetSpoolerMode maps the IsServer flag to a SpoolerMode, and ToDpi turns a preview
 * Resolution into dots per inch.
 */
using Contracts;

namespace Configuration
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// The key of a setting: the camelCase name of its property (BillingCodesCacheExpiration -> billingCodesCacheExpiration).
        /// </summary>
        public static string GetKey(this IConfigurationSection configuration, string propertyName) => char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);

        /// <summary>
        /// IsServer true gives SpoolerMode.Server; false gives SpoolerMode.Client.
        /// </summary>
        public static SpoolerMode GetSpoolerMode(this IConfiguration configuration) => configuration.IsServer ? SpoolerMode.Server : SpoolerMode.Client;

        public static SpoolerMode GetSpoolerMode(this IDeliveryConfiguration configuration) => configuration.IsServer ? SpoolerMode.Server : SpoolerMode.Client;

        /// <summary>
        /// Low gives 75, Medium 150 and High 300, so each step doubles the value.
        /// </summary>
        public static int ToDpi(this Resolution resolution)
        {
            switch (resolution)
            {
                case Resolution.Low:
                    return 75;
                case Resolution.Medium:
                    return 150;
                case Resolution.High:
                    return 300;
                // Resolution.None, and any value outside the enum, gives 0.
                default:
                    return 0;
            }
        }
    }
}
