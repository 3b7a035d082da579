using System.Linq;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;

namespace JobModifier
{
    /// <summary>
    /// Chooses the modifier of a job: a 3D job is passed through, PDF gets its page range, PCL XL and XPS go through
    /// the Parser, a job for a printer of no delivery method (the JobData download) is rendered by HcprenderWrapper,
    /// and every other job gets its headers modified.
    /// </summary>
    public class JobModifierSelector : DefaultTypedFactoryComponentSelector
    {
        /// <summary>
        /// The Castle typed factory resolves a component named "JobModifier.&lt;class name&gt;". It
        /// expects arguments[0] to be the PrintRequest and arguments[1] to be the Job.
        /// </summary>
        protected override string GetComponentName(MethodInfo method, object[] arguments)
        {
            return $"JobModifier.{GetModifierName((PrintRequest)arguments[0], (Job)arguments[1])}";
        }

        private static string GetModifierName(PrintRequest request, Job job)
        {
            // The order of checks decides ties. A 3D request wins over any language, PDF wins over
            // PCL XL and XPS when a job lists several, and the delivery method counts only for the
            // remaining languages.
            if (request is PrintRequest3D)
            {
                return nameof(JobModifier3D);
            }

            var languages = job.JobInfo.JobLanguages;
            if (languages.Contains(JobLanguage.PDF))
            {
                return nameof(PdfJobModifier);
            }

            if (languages.Contains(JobLanguage.PCLXL) || languages.Contains(JobLanguage.XPS))
            {
                return nameof(PclXpsJobModifier);
            }

            if (request.Printer.DeliveryMethod == DeliveryMethod.Unknown)
            {
                return nameof(JobModifierHcprender);
            }

            return nameof(JobModifier);
        }
    }
}
