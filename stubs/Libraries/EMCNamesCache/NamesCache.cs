// Stand-in for the maker's EMCNamesCache: only the constructors ValteVik calls; they keep what they are given.
using System;
using EMCNamesCache.LifelimitedCache;

namespace EMCNamesCache
{
    // Names by id in a lifetime-limited cache; keyNames is the knowledge-base key for names.
    public class NamesCache
    {
        private readonly LifetimeLimitedCache<ulong> cache;
        private readonly string keyNames;

        public NamesCache(LifetimeLimitedCache<ulong> cache, string keyNames)
        {
            this.cache = cache;
            this.keyNames = keyNames;
        }
    }
}

namespace EMCNamesCache.LifelimitedCache
{
    public class ChacheSettings
    {
        public int CheckingInterval { get; set; }
        public TimeSpan Lifetime { get; set; }
    }

    public class LifetimeLimitedCache<TKey>
    {
        private readonly ChacheSettings settings;

        public LifetimeLimitedCache(ChacheSettings settings)
        {
            this.settings = settings;
        }
    }
}
