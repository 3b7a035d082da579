/*
 * Immutable request for a user's billing codes; when Id is not given it is 0.
 */
namespace Contracts
{
    public class BillingCodeRequest
    {
        public BillingCodeRequest(string userName, long id = 0)
        {
            UserName = userName;
            Id = id;
        }

        public string UserName { get; }

        public long Id { get; }
    }
}
