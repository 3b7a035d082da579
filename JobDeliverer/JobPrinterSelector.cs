/*
 * Chooses the IJobPrinter component that the printer factory resolves. 3D requests get the raw
 * printer, and others get the component named after their delivery method, so a method X gives
 * "JobDeliverer.XJobPrinter". For unexpected arguments it returns null and leaves the choice to
 * the base selector's default lookup.
 */
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Contracts;
using NLog;

namespace JobDeliverer
{
    public class JobPrinterSelector : DefaultTypedFactoryComponentSelector
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected override string GetComponentName(MethodInfo method, object[] arguments)
        {
            if (arguments.Length != 1 || !(arguments[0] is PrintRequest))
            {
                logger.Error("Problem occured when selecting printer. Argument is not PrintRequest. Default Printer will be used.");
                return null;
            }

            var printerName = arguments[0] is PrintRequest3D
                ? "RawJobPrinter"
                : $"{((PrintRequest)arguments[0]).Printer.DeliveryMethod}JobPrinter";

            return $"JobDeliverer.{printerName}";
        }
    }
}
