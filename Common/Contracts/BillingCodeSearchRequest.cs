/*
 * Immutable request holding a user name and a search pattern for billing codes, both stored
 * exactly as given.
 */
namespace Contracts
{
    public class BillingCodeSearchRequest
    {
        public BillingCodeSearchRequest(string userName, string searchPattern)
        {
            UserName = userName;
            SearchPattern = searchPattern;
        }

        public string UserName { get; }

        public string SearchPattern { get; }
    }
}
