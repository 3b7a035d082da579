/*
 * Maps a request's user code and finishing options onto PJL header values, building the whole list
 * in the constructor. Stapling, punching, folding and binding each append their own keys in that
 * order. Options left at None, or values without a case, add nothing. BINDING here comes only from
 * the binding option. Punch position and hole pattern go into separate PUNCH and PUNCHHOLE keys.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Contracts;

    internal class RicohPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public RicohPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            // When VendorSpecifics is null, the ?. passes null as the user code, and
            // ReplaceQuotedValue receives that null.
            Modifications.ReplaceQuotedValue("USERCODE", printRequest.PrintJob.VendorSpecifics?.RicohUserCode, true);

            var finishingOptions = printRequest.PrintJob.FinishingOptions;
            ApplyStapling(finishingOptions.Stapling);
            ApplyPunching(finishingOptions.Punching);
            ApplyFolding(finishingOptions.Folding);
            ApplyBinding(finishingOptions.Binding);
        }

        /// <summary>
        /// Each handled case writes one STAPLE value, e.g. PortLeft gives LEFT2PORT. None adds no
        /// entry.
        /// </summary>
        private void ApplyStapling(Stapling stapling)
        {
            switch (stapling)
            {
                case Stapling.Left:
                    Modifications.ReplaceValue("STAPLE", "LEFTTOP", true);
                    break;

                case Stapling.Right:
                    Modifications.ReplaceValue("STAPLE", "RIGHTTOP", true);
                    break;

                case Stapling.PortLeft:
                    Modifications.ReplaceValue("STAPLE", "LEFT2PORT", true);
                    break;

                case Stapling.PortRight:
                    Modifications.ReplaceValue("STAPLE", "RIGHT2PORT", true);
                    break;

                case Stapling.Top:
                    Modifications.ReplaceValue("STAPLE", "TOP2PORT", true);
                    break;
            }
        }

        private void ApplyPunching(Punching punching)
        {
            if (punching == Punching.None)
            {
                return;
            }

            // Position and hole pattern come from different halves of the value's name. For
            // example, JP3EU3 gives PUNCH RIGHTPORT and PUNCHHOLE JP3.
            Modifications.ReplaceValue("PUNCH", GetPunchingPosition(punching), true);
            Modifications.ReplaceValue("PUNCHHOLE", GetPunchingHoles(punching), true);
        }

        /// <summary>
        /// The EU2, EU3 and EU4 endings pick LEFTPORT, RIGHTPORT and TOPPORT respectively. Unlisted
        /// values give an empty string.
        /// </summary>
        private string GetPunchingPosition(Punching punching)
        {
            switch (punching)
            {
                case Punching.JP2EU2:
                case Punching.JP3EU2:
                case Punching.EU4EU2:
                    return "LEFTPORT";

                case Punching.JP2EU3:
                case Punching.JP3EU3:
                case Punching.EU4EU3:
                    return "RIGHTPORT";

                case Punching.JP2EU4:
                case Punching.JP3EU4:
                case Punching.EU4EU4:
                    return "TOPPORT";
                
                default: 
                    return "";
            }
        }

        /// <summary>
        /// The JP2, JP3 and EU4 beginnings are written as the hole value. Unlisted values give an
        /// empty string.
        /// </summary>
        private string GetPunchingHoles(Punching punching)
        {
            switch (punching)
            {
                case Punching.JP2EU2:
                case Punching.JP2EU3:
                case Punching.JP2EU4:
                    return "JP2";

                case Punching.JP3EU2:
                case Punching.JP3EU3:
                case Punching.JP3EU4:
                    return "JP3";

                case Punching.EU4EU2:
                case Punching.EU4EU3:
                case Punching.EU4EU4:
                    return "EU4";

                default: 
                    return "";
            }
        }

        /// <summary>
        /// Magazine and CenterFold put a value containing a newline into FOLD, so the written text
        /// continues with a second SET FOLD after the break. Every case except ZFold also sets
        /// FOLDOPENSIDE to TOP, and CenterFold adds PILINGFOLD ON.
        /// </summary>
        private void ApplyFolding(Folding folding)
        {
            switch (folding)
            {
                case Folding.Magazine:
                    Modifications.ReplaceValue("FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue("FOLD", "TWO @PJL\nSET FOLD=OUTSIDE2", true);
                    break;

                case Folding.ZFold:
                    Modifications.ReplaceValue("FOLD", "ZRIGHT", true);
                    break;

                case Folding.Trifold:
                    Modifications.ReplaceValue("FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue("FOLD", "INSIDE3", true);
                    break;

                case Folding.CenterFold:
                    Modifications.ReplaceValue("FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue("PILINGFOLD", "ON", true);
                    Modifications.ReplaceValue("FOLD", "TWO @PJL\nSET FOLD=SUPERIMPOSE2", true);
                    break;
            }
        }

        /// <summary>
        /// Binding.None adds nothing. Other values use the upper-cased enum name, e.g. AddEdgeTop
        /// becomes ADDEDGETOP.
        /// </summary>
        private void ApplyBinding(Binding binding)
        {
            if (binding == Binding.None)
            {
                return;
            }

            Modifications.ReplaceValue("BINDING", binding.ToString().ToUpperInvariant(), true);
        }
    }
}
