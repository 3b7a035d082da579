/*
 * Node of a billing code tree: an id, a children flag and the child codes.
 */
namespace Contracts
{
    public class BillingCode
    {
        public long Id { get; set; }

        public bool HasChildren { get; set; }

        public BillingCode[] Children { get; set; }
    }
}
