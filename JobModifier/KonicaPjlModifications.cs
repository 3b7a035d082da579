/*
 * Turns a print request into an ordered list of PJL header modifications, all built in the
 * constructor and exposed through Modifications. The constructor runs a fixed sequence. First come
 * the job name and code set, then the KMC certificate fields, which are filled when online and
 * removed when offline, then three user lines rewritten as comments. After that come the driver
 * job id, binding, punching, stapling and folding. Each step only appends to the shared list, so
 * entry order follows call order. BINDING can be appended by the binding, punching and stapling
 * steps in turn.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Contracts;

    internal class KonicaPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public KonicaPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            ApplyBasicModifications(printRequest);
            ApplyDriverJobId(printRequest);
            ApplyBinding(printRequest.PrintJob.FinishingOptions.Binding);
            ApplyPunching(printRequest.PrintJob.FinishingOptions.Punching);
            ApplyStapling(printRequest.PrintJob.FinishingOptions.Stapling);
            ApplyFolding(printRequest.PrintJob.FinishingOptions.Folding);
        }

        private void ApplyBasicModifications(PrintRequest printRequest)
        {
            Modifications.ReplaceQuotedValue("JOBNAME", printRequest.PrintJob.JobTitle, true);
            Modifications.ReplaceValue("STRINGCODESET", "UTF8", true);

            // Online requests fill the KMC certificate fields with user and job data. Offline
            // requests remove those same twelve keys instead, so exactly one branch decides every
            // KMC field.
            if (!printRequest.Offline)
            {
                ModifyKmcHeaders(printRequest);
            }
            else
            {
                RemoveKmcHeaders();
            }

            // These rewrites run whichever branch was taken. They turn the KMUSERNAME, KMUSERKEY2
            // and KMCERTSERVTYPE SET lines into COMMENT lines with fixed SQ1 to SQ3 text. The
            // patterns start with .* rather than the ^ anchor used in other groups.
            Modifications.Replace(".*@PJL\\s+SET\\s+KMUSERNAME", "@PJL COMMENT SQ1", true);
            Modifications.Replace(".*@PJL\\s+SET\\s+KMUSERKEY2", "@PJL COMMENT SQ2", true);
            Modifications.Replace(".*@PJL\\s+SET\\s+KMCERTSERVTYPE", "@PJL COMMENT SQ3", true);
        }

        /// <summary>
        /// Fills three flexible certificate slots. Slot 1 holds the login name under id SQLOGIN,
        /// slot 2 the display name under SQUNAME, and slot 3 the job id under SQJOBID.
        /// KMCERTFLEXCONTNUM gives the slot count as 3, so adding a slot means changing that value
        /// and RemoveKmcHeaders as well.
        /// </summary>
        private void ModifyKmcHeaders(PrintRequest printRequest)
        {
            Modifications.ReplaceValue("KMCOETYPE", "0", true);
            Modifications.ReplaceValue("KMCERTSELECTTYPE", "FLEX", true);
            Modifications.ReplaceValue("KMCERTFLEXCONTNUM", "3", true);
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE1", "STRING", true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID1", "SQLOGIN", true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING1", printRequest.User.UserName, true);
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE2", "STRING", true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID2", "SQUNAME", true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING2", printRequest.User.DisplayName, true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXCONTID3", "SQJOBID",  true);
            Modifications.ReplaceValue("KMCERTFLEXCONTTYPE3", "STRING", true);
            Modifications.ReplaceQuotedValue("KMCERTFLEXSTING3", printRequest.PrintJob.JobId.ToString(), true);
        }

        /// <summary>
        /// Removes exactly the twelve keys that ModifyKmcHeaders sets. Keep the two lists in step
        /// so that no key filled for online jobs survives for offline ones.
        /// </summary>
        private void RemoveKmcHeaders()
        {
            Modifications.Remove("KMCOETYPE");
            Modifications.Remove("KMCERTSELECTTYPE");
            Modifications.Remove("KMCERTFLEXCONTNUM");
            Modifications.Remove("KMCERTFLEXCONTTYPE1");
            Modifications.Remove("KMCERTFLEXCONTID1");
            Modifications.Remove("KMCERTFLEXSTING1");
            Modifications.Remove("KMCERTFLEXCONTTYPE2");
            Modifications.Remove("KMCERTFLEXCONTID2");
            Modifications.Remove("KMCERTFLEXSTING2");
            Modifications.Remove("KMCERTFLEXCONTID3");
            Modifications.Remove("KMCERTFLEXCONTTYPE3");
            Modifications.Remove("KMCERTFLEXSTING3");
        }

        private void ApplyDriverJobId(PrintRequest printRequest)
        {
            // Adds nothing when VendorSpecifics is null or KmDriverJobId is null or empty.
            // Otherwise it writes DRIVERJOBID and switches PULLPRINTJOB to ON; the two are always
            // added together.
            if ((printRequest.PrintJob.VendorSpecifics is null) || string.IsNullOrEmpty(printRequest.PrintJob.VendorSpecifics.KmDriverJobId))
            {
                return;
            }

            Modifications.ReplaceQuotedValue("DRIVERJOBID", printRequest.PrintJob.VendorSpecifics.KmDriverJobId, true);
            Modifications.ReplaceValue("PULLPRINTJOB", "ON", true);
        }

        private void ApplyBinding(Binding binding)
        {
            if (binding == Binding.None)
            {
                return;
            }

            // Uses the upper-cased enum name as the value, e.g. Binding.LongEdge gives LONGEDGE.
            Modifications.ReplaceValue("BINDING", binding.ToString().ToUpperInvariant(), true);
        }

        /// <summary>
        /// Switches punching on and writes the hole count and side. The side goes into BINDING
        /// after any entry from ApplyBinding. For example, JP3EU2 gives PUNCHNUM 3 and BINDING
        /// LEFT.
        /// </summary>
        private void ApplyPunching(Punching punching)
        {
            if (punching == Punching.None)
            {
                return;
            }

            Modifications.ReplaceValue("PUNCH", "ON", true);
            Modifications.ReplaceValue("PUNCHNUM", GetHolesNumber(punching), true);
            Modifications.ReplaceValue("BINDING", GetPunchingSide(punching), true);
        }

        /// <summary>
        /// The first part of the value's name picks the count: JP2 gives 2, JP3 gives 3 and EU4
        /// gives 4. Unlisted values give an empty string, but ApplyPunching returns before None
        /// reaches this method.
        /// </summary>
        private string GetHolesNumber(Punching punching)
        {
            switch (punching)
            {
                case Punching.JP2EU2:
                case Punching.JP2EU3:
                case Punching.JP2EU4:
                    return "2";

                case Punching.JP3EU2:
                case Punching.JP3EU3:
                case Punching.JP3EU4:
                    return "3";

                case Punching.EU4EU2:
                case Punching.EU4EU3:
                case Punching.EU4EU4:
                    return "4";

                default:
                    return "";
            }
        }

        /// <summary>
        /// The ending of the name picks the side: EU2 gives LEFT, EU3 gives RIGHT and EU4 gives
        /// TOP.
        /// </summary>
        private string GetPunchingSide(Punching punching)
        {
            switch (punching)
            {
                case Punching.JP2EU4:
                case Punching.JP3EU4:
                case Punching.EU4EU4:
                    return "TOP";

                case Punching.JP2EU3:
                case Punching.JP3EU3:
                case Punching.EU4EU3:
                    return "RIGHT";

                case Punching.JP2EU2:
                case Punching.JP3EU2:
                case Punching.EU4EU2:
                    return "LEFT";

                default:
                    return "";
            }
        }

        /// <summary>
        /// PortLeft, PortRight and Top all use ANY2POINT and differ only in BINDING. Left and Right
        /// use one-point values. None and any other value add nothing. Any BINDING entry made here
        /// follows those from the binding and punching steps.
        /// </summary>
        private void ApplyStapling(Stapling stapling)
        {
            switch (stapling)
            {
                case Stapling.PortLeft:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT", true);
                    Modifications.ReplaceValue("BINDING", "LEFT", true);
                    break;

                case Stapling.PortRight:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT", true);
                    Modifications.ReplaceValue("BINDING", "RIGHT", true);
                    break;

                case Stapling.Top:
                    Modifications.ReplaceValue("FINISH", "ANY2POINT", true);
                    Modifications.ReplaceValue("BINDING", "TOP", true);
                    break;

                case Stapling.Left:
                    Modifications.ReplaceValue("FINISH", "LEFT1POINT", true);
                    Modifications.ReplaceValue("BINDING", "LEFT", true);
                    break;

                case Stapling.Right:
                    Modifications.ReplaceValue("FINISH", "RIGHT1POINT", true);
                    Modifications.ReplaceValue("BINDING", "RIGHT", true);
                    break;
            }
        }

        /// <summary>
        /// Magazine and CenterFold both write CENTERFOLDIN and differ only in KMFOLDINGTYPE,
        /// ONEPAGE versus ALLPAGE. ZFold and Trifold set FOLDING alone, and other values add
        /// nothing.
        /// </summary>
        private void ApplyFolding(Folding folding)
        {
            switch (folding)
            {
                case Folding.Magazine:
                    Modifications.ReplaceValue("FOLDING", "CENTERFOLDIN", true);
                    Modifications.ReplaceValue("KMFOLDINGTYPE", "ONEPAGE", true);
                    break;

                case Folding.ZFold:
                    Modifications.ReplaceValue("FOLDING", "ZFOLD", true);
                    break;

                case Folding.Trifold:
                    Modifications.ReplaceValue("FOLDING", "LETTERFOLDIN", true);
                    break;

                case Folding.CenterFold:
                    Modifications.ReplaceValue("FOLDING", "CENTERFOLDIN", true);
                    Modifications.ReplaceValue("KMFOLDINGTYPE", "ALLPAGE", true);
                    break;
            }
        }
    }
}
