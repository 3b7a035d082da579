/*
 * An indexer that returns the billing-code cache belonging to a given user name.
 */
namespace DesktopInterface.BillingCodes
{
	public interface IUserBillingCodesCache
	{
		IBillingCodesCache this[string userName] { get; }
	}
}
