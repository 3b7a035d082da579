// Stand-in for Aspose.Pdf's License (paid vendor library, not served): there is no licence key, so every licence is refused.
using System;
using System.IO;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream licenseStream)
        {
            throw new InvalidOperationException("The license is not valid.");
        }
    }
}
