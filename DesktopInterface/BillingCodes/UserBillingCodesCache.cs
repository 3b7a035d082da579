/*
 * Hands out one billing-code cache per user name. It creates the cache through the supplied
 * factory on the first request and returns the same instance afterwards.
 */
using System;
using System.Collections.Generic;

namespace DesktopInterface.BillingCodes
{
	public class UserBillingCodesCache : IUserBillingCodesCache
	{
		private readonly Dictionary<string, IBillingCodesCache> cache = new Dictionary<string, IBillingCodesCache>();
		private readonly Func<string, IBillingCodesCache> createCache;

		public UserBillingCodesCache(Func<string, IBillingCodesCache> createCache)
		{
			this.createCache = createCache;
		}

		public IBillingCodesCache this[string userName]
		{
			get
			{
				// The lock stops two threads asking for a new name from both creating a cache,
				// which would make the second Add throw on the duplicate key.
				lock (this)
				{
					if (!cache.ContainsKey(userName))
					{
						cache.Add(userName, createCache(userName));
					}

					return cache[userName];
				}
			}
		}
	}
}
