/*
 * Builds two rewrite rules for PostScript headers, applied up to the "%%BeginResource" line. They
 * place the job's vendor-specific user code and the current local time into the setuserinfo line
 * and the /UserCode line.
 */
using Contracts;
using System;
using System.Collections.Generic;

namespace JobModifier
{
    public class RicohPsModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix
        {
            get { return "%%BeginResource"; }
        }

        /// <summary>
        /// Never assigned here, so it is always null.
        /// </summary>
        public string StopDoingModificationsAfterThis { get; }

        public RicohPsModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            // When VendorSpecifics is null, the code is null, and interpolation writes it as an
            // empty string, giving "()".
            var ricohUserCode = request.PrintJob.VendorSpecifics?.RicohUserCode;
            // This is local time as 12 digits, from the year down to the minute.
            var ricohTimestamp = DateTime.Now.ToString("yyyyMMddHHmm");
            // The doubled braces produce literal braces, so the output contains {setuserinfo}.
            Modifications.Replace(@"^\s+\(.*\{setuserinfo\} stopped", $" () ({ricohUserCode}) ({ricohTimestamp}) {{setuserinfo}} stopped");
            Modifications.Replace(@"^\s*/UserCode", $"/UserCode ({ricohUserCode})", false);
        }
    }
}
