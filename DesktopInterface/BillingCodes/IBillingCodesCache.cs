/*
 * Per-user billing-code operations: browsing roots and children, selecting, searching, listing
 * recently used codes and dropping cached data.
 */
using System.Threading.Tasks;
using Contracts;

namespace DesktopInterface.BillingCodes
{
	public interface IBillingCodesCache
	{
		Task<BillingCode[]> GetRoots();
		Task<BillingCode[]> GetChildren(BillingCode billingCode);
		Task<bool> SelectCode(BillingCode billingCode);
		Task<BillingCode[]> GetRecentlyUsed();
		void Drop();
		Task<BillingCode[]> SearchBillingCodes(string searchPattern);
		string UserName { get; }
	}
}
