// Stand-in for the IPP client library (not public): the job attributes the spooler reads (0 when the printer leaves a count out).
using System.Collections.Generic;
using Ipp.Core;
using Ipp.Core.Jobs.Enums;

namespace Ipp.Client
{
    public class IppJobAttributes
    {
        public int JobImpressionsCompleted { get; set; }

        public int JobImpressions { get; set; }

        public JobState JobState { get; set; }

        internal static IppJobAttributes FromAttributes(List<IppAttribute> attributes)
        {
            var result = new IppJobAttributes();
            foreach (var attribute in attributes)
            {
                if (!(attribute.Values[0] is int value))
                {
                    continue;
                }

                switch (attribute.Name)
                {
                    case "job-impressions-completed":
                        result.JobImpressionsCompleted = value;
                        break;
                    case "job-impressions":
                        result.JobImpressions = value;
                        break;
                    case "job-state":
                        result.JobState = (JobState)value;
                        break;
                }
            }

            return result;
        }
    }
}
