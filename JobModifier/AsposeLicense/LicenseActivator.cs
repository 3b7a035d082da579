/*
 * Loads an Aspose license that is embedded as a manifest resource in the executing assembly, and
 * applies it at most once per process. Callers run Activate before using Aspose features; a lock
 * and a static flag make repeat calls return without reloading.
 */
using System;
using System.Reflection;
using Aspose.Pdf;
using NLog;

namespace JobModifier.AsposeLicense
{
    class LicenseActivator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string asposeEmbeddedLicense = "JobModifier.AsposeLicense.Aspose.Total.Product.Family.lic";

        private static bool licenseActivated;

        internal static void Activate()
        {
            lock (asposeEmbeddedLicense)
            {
                if (licenseActivated)
                {
                    return;
                }

                // If installing throws, the flag stays false, so the next Activate call tries
                // again. The lock on the constant name makes callers wait their turn.
                InstallAsposeLicense();

                licenseActivated = true;
            }
        }

        private static void InstallAsposeLicense()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(asposeEmbeddedLicense))
                {
                    (new License()).SetLicense(stream);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to activate Aspose license.");
                throw;
            }
        }

    }
}
