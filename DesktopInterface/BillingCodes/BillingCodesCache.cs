/*
 * Caches one user's billing-code tree fetched from the user server. The root list and each
 * parent's child list are stored in one dictionary keyed by id, with the roots under a reserved
 * key. Every lookup goes through CacheContainsKey, which drops the whole cache once its lifetime
 * has passed. AddToCache starts that lifetime only when it adds to an empty cache. Search and
 * recently-used queries always go to the server, and a selection the server rejects clears the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;
using RemoteProxies;

namespace DesktopInterface.BillingCodes
{
	public class BillingCodesCache : IBillingCodesCache
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IUserServer userServer;
		private readonly IReceiveConfiguration receiveConfiguration;
		/// <summary>
		/// Maps a parent id to its child codes; the root list is kept under superRootId.
		/// </summary>
		private readonly Dictionary<long, BillingCode[]> cache = new Dictionary<long, BillingCode[]>();
		/// <summary>
		/// Set when the first entry goes into an empty cache; all entries then expire together at
		/// this time plus the configured lifetime.
		/// </summary>
		private DateTime cacheTimestamp = DateTime.MinValue;
		private BillingCode[] recentlyUsed;
		private const long superRootId = -1;

		public BillingCodesCache(IUserServer userServer, IReceiveConfiguration receiveConfiguration, string userName)
		{
			this.userServer = userServer;
			this.receiveConfiguration = receiveConfiguration;
			UserName = userName;

			receiveConfiguration.ConfigurationChanged += ConfigurationChanged;
		}

		/// <summary>
		/// Only logs; the new lifetime takes effect on the next lookup, because CacheContainsKey
		/// reads it each time.
		/// </summary>
		private void ConfigurationChanged(string[] changedValues)
		{
			if (changedValues.Contains(receiveConfiguration.GetKey(nameof(IReceiveConfiguration.BillingCodesCacheExpiration))))
			{
				logger.Debug($"Billing code cache lifetime has changed to [{receiveConfiguration.BillingCodesCacheExpiration}], current cache expires at [{cacheTimestamp.Add(receiveConfiguration.BillingCodesCacheExpiration).ToString("yyyy-MM-dd HH:mm:ss")}].");
			}
		}

		public string UserName { get; }

		/// <summary>
		/// Not cached; every search is a round trip to the server.
		/// </summary>
		public async Task<BillingCode[]> SearchBillingCodes(string searchPattern)
		{
			return await userServer.SearchBillingCodes(new BillingCodeSearchRequest(UserName, searchPattern)).ConfigureAwait(false);
		}

		/// <summary>
		/// The timestamp is left as is; the next AddToCache sees an empty cache and restarts the
		/// lifetime.
		/// </summary>
		public void Drop()
		{
			logger.Debug($"Dropping current billing code cache, [{cache.Count}] items.");
			cache.Clear();
		}

		public async Task<BillingCode[]> GetRoots()
		{
			if (CacheContainsKey(superRootId))
			{
				logger.Debug("Loading billing code roots from cache.");
				return cache[superRootId];
			}

			var roots = await userServer.LoadRootBillingCodes(new BillingCodeRequest(UserName)).ConfigureAwait(false);
			logger.Debug("Obtained root billing codes with ids [" + string.Join(", ", roots.Select(x => x.Id)) + "].");

			AddToCache(superRootId, roots);

			return roots;
		}

		private bool CacheContainsKey(long billingCodeId)
		{
			var duration = this.receiveConfiguration.BillingCodesCacheExpiration;
			// Example: with a 10-minute lifetime, roots added at minute 0 and a child list added
			// at minute 8 are both dropped on the first lookup after minute 10. An empty cache is
			// never dropped, so its old timestamp does no harm.
			if (cacheTimestamp.Add(duration) < DateTime.Now && cache.Count != 0)
			{
				logger.Debug("Billing code cache time has expired, dropping it.");
				Drop();
				return false;
			}

			return cache.ContainsKey(billingCodeId);
		}

		private void AddToCache(long billingCodeId, BillingCode[] billingCodes)
		{
			logger.Debug("Adding billing code [{0}] to cache.", billingCodeId == superRootId ? "roots" : billingCodeId.ToString());
			// Stamping only an empty cache means later additions do not extend the lifetime.
			if (cache.Count == 0)
			{
				cacheTimestamp = DateTime.Now;
				logger.Debug("Billing code cache expiration timestamp updated, it will expire at [" + cacheTimestamp.Add(this.receiveConfiguration.BillingCodesCacheExpiration).ToString("yyyy-MM-dd HH:mm:ss") + "].");
			}

			cache[billingCodeId] = billingCodes;
		}

		public async Task<BillingCode[]> GetChildren(BillingCode billingCode)
		{
			if (CacheContainsKey(billingCode.Id))
			{
				logger.Debug($"Loading children for billing code [{billingCode.Id}] from the cache.");
				return cache[billingCode.Id];
			}

			var result = await userServer.LoadBillingCode(new BillingCodeRequest(UserName, billingCode.Id)).ConfigureAwait(false);
			// A null response or a code with no children is stored as an empty array, so the next
			// request for the same code is served from the cache.
			var children = result?.Children != null && result.Children.Any() ? result.Children : new BillingCode[0];
			AddToCache(billingCode.Id, children);

			return children;
		}

		public async Task<bool> SelectCode(BillingCode billingCode)
		{
			var result = await userServer.SelectBillingCode(new BillingCodeRequest(UserName, billingCode.Id)).ConfigureAwait(false);
			// Clearing forces roots and children to be reloaded from the server on the next
			// lookup.
			if (result == false)
			{
				logger.Debug($"Selected billing code [{billingCode.Id}] is not valid anymore. Deleting cache.");
				cache.Clear();
			}

			return result;
		}

		public async Task<BillingCode[]> GetRecentlyUsed()
		{
			recentlyUsed = await userServer.LoadRecentlyUsedBillingCodes(new BillingCodeRequest(UserName)).ConfigureAwait(false);
			logger.Debug($"Returning [{recentlyUsed.Length}] recently used billing codes.");

			return recentlyUsed;
		}
	}
}
