using System.Linq;
using Contracts;

namespace Common
{
    /// <summary>
    /// What a job will carry on its way to the printer. Jobs in PostScript, PCL XL and XPS come from drivers with a PJL
    /// header; a PDF job comes bare and gets one when the printer's vendor or the finishing options have PJL to set.
    /// An XCPT ticket is added to such a job for an Obrefen printer (XPS jobs bring their own).
    /// </summary>
    public static class PrintRequestExtensions
    {
        public static bool NeedAddPjl(this PrintRequest request)
        {
            var languages = request.PrintJob.JobLanguages;
            var finishingOptions = request.PrintJob.FinishingOptions;
            // Any() keeps a job with no languages from counting as all PDF, since All is true for
            // an empty list.
            return languages.Any() && languages.All(language => language == JobLanguage.PDF) &&
                   (request.Printer.Vendor != PrinterVendor.Unknown || finishingOptions.ForceBasic || finishingOptions.PjlReplace != null);
        }

        public static bool NeedAddXcpt(this PrintRequest request)
        {
            // An XCPT ticket only goes into a PJL header that is being added, so NeedAddPjl is
            // required.
            return request.Printer.Vendor == PrinterVendor.Obrefen && request.NeedAddPjl();
        }

        public static bool JobWillContainPjl(this PrintRequest request)
        {
            // Any non-PDF language means a driver-made PJL header is already present.
            return request.PrintJob.JobLanguages.Any(language => language != JobLanguage.PDF) || request.NeedAddPjl();
        }

        public static bool JobWillContainXcpt(this PrintRequest request)
        {
            return request.PrintJob.JobLanguages.Contains(JobLanguage.XPS) || request.NeedAddXcpt();
        }
    }
}
