/*
 * A find-and-replace rule with a flag to add the text when nothing is found.
 */
namespace Contracts
{
    public class PjlReplace
    {
        public string Find { get; set; }

        public string Replace { get; set; }

        public bool AddWhenNotFound { get; set; }
    }
}
