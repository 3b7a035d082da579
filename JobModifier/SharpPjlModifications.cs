/*
 * Builds the header changes through many keys, several of them paired with a W-suffixed twin. The
 * constructor runs basic identity, binding, stapling, punching, folding and then special
 * combinations. Each step appends to the shared list, so later entries for keys such as BINDING,
 * FOLD or JOBSTAPLE follow earlier ones. Punching adds a binding entry through an overload. The
 * last step adds saddle settings after those from folding and stapling.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Common;
    using Contracts;

    internal class SharpPjlModifications : IHeaderModificationGroup
    {
        /// <summary>
        /// Byte limit for the job name, counted in the printer's job encoding rather than in
        /// characters.
        /// </summary>
        internal const int pjlJobNameMaxByteCount = 27;
        private const string pcName = "SafeQ";

        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }
        
        public SharpPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            ApplyBasicModification(printRequest);
            ApplyBinding(printRequest.PrintJob.FinishingOptions.Binding);
            ApplyStapling(printRequest.PrintJob.FinishingOptions.Stapling);
            ApplyPunching(printRequest.PrintJob.FinishingOptions.Punching);
            ApplyFolding(printRequest.PrintJob.FinishingOptions.Folding);
            ApplySpecificCombinations(printRequest.PrintJob.FinishingOptions);
        }

        private void ApplyBasicModification(PrintRequest printRequest)
        {
            // The id and __ come first, and their byte count is taken off the 27-byte limit. With
            // JobId 12345 in an encoding using one byte per character, 12345__ is 7 bytes. That
            // leaves 20 bytes for the quoted title, which is passed to Truncate with the same
            // encoding.
            string jobIdText = printRequest.PrintJob.JobId.ToString() + "__";
            int allowedTitleBytesCount = pjlJobNameMaxByteCount - printRequest.Printer.JobEncoding.GetByteCount(jobIdText);
            string jobName = HeaderModificationExtensions.ToQuotedText(printRequest.PrintJob.JobTitle).Truncate(allowedTitleBytesCount, printRequest.Printer.JobEncoding);
            jobName = jobIdText + jobName;

            // The same jobName feeds the rewritten JOB line and the JOBNAME and JOBNAMEW values,
            // so all three agree. The pattern has no ^ anchor.
            Modifications.Replace("@PJL\\s+JOB", "@PJL JOB NAME=\"" + jobName + "\"", true);
            // The USERNAME keys take the display name, while the PCLOGINID and ACCOUNTLOGIN keys
            // take the login name.
            Modifications.ReplaceQuotedValue("USERNAMEW", printRequest.User.DisplayName, true);
            Modifications.ReplaceQuotedValue("USERNAME", printRequest.User.DisplayName, true);
            Modifications.ReplaceQuotedValue("PCLOGINID", printRequest.User.UserName, true);
            Modifications.ReplaceQuotedValue("PCLOGINIDW", printRequest.User.UserName, true);
            Modifications.ReplaceQuotedValue("PCNAME", pcName, true);
            Modifications.ReplaceQuotedValue("PCNAMEW", pcName, true);
            Modifications.ReplaceQuotedValue("JOBNAMEW", jobName, true);
            Modifications.ReplaceQuotedValue("JOBNAME", jobName, true);
            Modifications.ReplaceValue("ASTYPE", "PL", true);
            Modifications.ReplaceQuotedValue("ACCOUNTLOGIN", printRequest.User.UserName, true);
            Modifications.ReplaceQuotedValue("ACCOUNTLOGINW", printRequest.User.UserName, true);
        }

        /// <summary>
        /// Only five binding values are mapped, and the written names differ from the enum names.
        /// For example, LongEdge writes UPPEREDGE and AddEdgeTop writes LONGEDGE. None and other
        /// values add nothing.
        /// </summary>
        private void ApplyBinding(Binding binding)
        {
            switch (binding)
            {
                case Binding.LongEdge:
                    Modifications.ReplaceValue("BINDING", "UPPEREDGE", true);
                    break;

                case Binding.Left:
                    Modifications.ReplaceValue("BINDING", "LEFTEDGE", true);
                    break;

                case Binding.Right:
                    Modifications.ReplaceValue("BINDING", "RIGHTEDGE", true);
                    break;

                case Binding.AddEdgeTop:
                    Modifications.ReplaceValue("BINDING", "LONGEDGE", true);
                    break;

                case Binding.AddEdgeLeft:
                    Modifications.ReplaceValue("BINDING", "SHORTEDGE", true);
                    break;
            }
        }

        /// <summary>
        /// Left and Top share JOBSTAPLE STAPLELEFT and differ in STAPLEOPTION, ONE versus TWO,
        /// while PortLeft uses STAPLEBOTH. Each handled case also sets FINISH to STAPLE and
        /// JOBOFFSET to OFF. Right, PortRight and None add nothing.
        /// </summary>
        private void ApplyStapling(Stapling stapling)
        {
            switch (stapling)
            {
                case Stapling.Left:
                    Modifications.ReplaceValue("JOBSTAPLE", "STAPLELEFT", true);
                    Modifications.ReplaceValue("STAPLEOPTION", "ONE", true);
                    Modifications.ReplaceValue("FINISH", "STAPLE", true);
                    Modifications.ReplaceValue("JOBOFFSET", "OFF", true);
                    break;

                case Stapling.PortLeft:
                    Modifications.ReplaceValue("JOBSTAPLE", "STAPLEBOTH", true);
                    Modifications.ReplaceValue("STAPLEOPTION", "TWO", true);
                    Modifications.ReplaceValue("FINISH", "STAPLE", true);
                    Modifications.ReplaceValue("JOBOFFSET", "OFF", true);
                    break;

                case Stapling.Top:
                    Modifications.ReplaceValue("JOBSTAPLE", "STAPLELEFT", true);
                    Modifications.ReplaceValue("STAPLEOPTION", "TWO", true);
                    Modifications.ReplaceValue("FINISH", "STAPLE", true);
                    Modifications.ReplaceValue("JOBOFFSET", "OFF", true);
                    break;
            }
        }

        /// <summary>
        /// After PUNCH ON, the first part of the name picks PUNCH-NUMBER. The overload below then
        /// adds a BINDING entry from the name's ending, e.g. EU4EU3 gives FOUR and RIGHTEDGE. That
        /// entry follows any entry from ApplyBinding(Binding).
        /// </summary>
        private void ApplyPunching(Punching punching)
        {
            if (punching == Punching.None)
            {
                return;
            }

            Modifications.ReplaceValue("PUNCH", "ON", true);
            switch (punching)
            {
                case Punching.JP2EU2:
                case Punching.JP2EU3:
                case Punching.JP2EU4:
                    Modifications.ReplaceValue("PUNCH-NUMBER", "TWO", true);
                    this.ApplyBinding(punching);
                    break;

                case Punching.JP3EU2:
                case Punching.JP3EU3:
                case Punching.JP3EU4:
                    Modifications.ReplaceValue("PUNCH-NUMBER", "THREE", true);
                    this.ApplyBinding(punching);
                    break;

                case Punching.EU4EU2:
                case Punching.EU4EU3:
                case Punching.EU4EU4:
                    Modifications.ReplaceValue("PUNCH-NUMBER", "FOUR", true);
                    this.ApplyBinding(punching);
                    break;
            }
        }

        /// <summary>
        /// Converts the punch side to a Binding and reuses the Binding mapping. EU2 endings give
        /// Left (LEFTEDGE), EU3 endings give Right (RIGHTEDGE) and EU4 endings give LongEdge
        /// (UPPEREDGE).
        /// </summary>
        private void ApplyBinding(Punching punching)
        {
            switch (punching)
            {
                case Punching.JP2EU2:
                case Punching.JP3EU2:
                case Punching.EU4EU2: 
                    this.ApplyBinding(Binding.Left);
                    break;

                case Punching.JP2EU3:
                case Punching.JP3EU3:
                case Punching.EU4EU3:
                    this.ApplyBinding(Binding.Right);
                    break;

                case Punching.JP2EU4:
                case Punching.JP3EU4:
                case Punching.EU4EU4:
                    this.ApplyBinding(Binding.LongEdge);
                    break;
            }
        }

        /// <summary>
        /// Magazine, Trifold and ZFold write coded FOLD strings and turn JOBBUNDLE OFF. CenterFold
        /// empties FOLD and turns JOBBUNDLE ON with inside printing and face-down output.
        /// </summary>
        private void ApplyFolding(Folding folding)
        {
            switch (folding)
            {
                case Folding.Magazine:
                    Modifications.ReplaceQuotedValue("FOLD", "#1%1", true);
                    Modifications.ReplaceValue("JOBBUNDLE", "OFF", true);
                    break;

                case Folding.CenterFold:
                    Modifications.ReplaceQuotedValue("FOLD", string.Empty, true);
                    Modifications.ReplaceValue("JOBBUNDLE", "ON", true);
                    Modifications.ReplaceValue("JOBBUNDLEPRINTSIDE", "INSIDE", true);
                    Modifications.ReplaceValue("OUTFACEMODE", "FACEDOWN", true);
                    break;

                case Folding.Trifold:
                    Modifications.ReplaceQuotedValue("FOLD", "#2%0$1", true);
                    Modifications.ReplaceValue("JOBBUNDLE", "OFF", true);
                    break;

                case Folding.ZFold:
                    Modifications.ReplaceQuotedValue("FOLD", "#0", true);
                    Modifications.ReplaceValue("JOBBUNDLE", "OFF", true);
                    Modifications.ReplaceValue("OUTFACEMODE", "FACEDOWN", true);
                    break;
            }
        }

        /// <summary>
        /// Runs last so that its entries follow those from folding and stapling. A center fold with
        /// any stapling re-adds the center-fold keys, this time with FOLD as an unquoted empty
        /// value. It also adds JOBSTAPLE SADDLE, STAPLEOPTION TWO and JOBOFFSET OFF.
        /// </summary>
        private void ApplySpecificCombinations(FinishingOptions finishingOptions)
        {
            if ((finishingOptions.Folding == Folding.CenterFold) && (finishingOptions.Stapling != Stapling.None))
            {
                Modifications.ReplaceValue("FOLD", string.Empty, true);
                Modifications.ReplaceValue("JOBBUNDLE", "ON", true);
                Modifications.ReplaceValue("JOBBUNDLEPRINTSIDE", "INSIDE", true);
                Modifications.ReplaceValue("OUTFACEMODE", "FACEDOWN", true);
                Modifications.ReplaceValue("JOBSTAPLE", "SADDLE", true);
                Modifications.ReplaceValue("STAPLEOPTION", "TWO", true);
                Modifications.ReplaceValue("JOBOFFSET", "OFF", true);
            }
        }
    }
}
