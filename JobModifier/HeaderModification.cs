/*
 * Holds one header rewrite: a pattern, its substitution, and flags for inserting the text when it
 * is unmatched and for matching across lines.
 */
namespace JobModifier
{
    public class HeaderModification
    {
        public readonly string Pattern;
        public readonly string Substitution;
        public readonly string ReplaceableSubstitution;
        public readonly bool AddWhenNotFoundBeforeInsertionLine;
        public readonly bool IsMultiline;

        public HeaderModification(string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine, bool isMultiline=false)
        {
            Pattern = pattern;
            Substitution = substitution;
            // Each $ becomes $$, the literal-dollar form in .NET regex substitutions. A null
            // substitution throws here.
            ReplaceableSubstitution = substitution.Replace("$", "$$");
            AddWhenNotFoundBeforeInsertionLine = addWhenNotFoundBeforeInsertionLine;
            IsMultiline = isMultiline;
        }
    }
}
