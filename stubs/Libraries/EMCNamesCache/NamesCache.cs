// Stand-in for the maker's EMCNamesCache: only the members ValteVik calls.
using System;
using System.Collections.Concurrent;
using EMCNamesCache.LifelimitedCache;

namespace EMCNamesCache
{
    // Names by id, kept in a lifetime-limited cache; keyNames is the knowledge-base key for names.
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

    // Entries expire Lifetime after they are set; expired entries are swept at most once per CheckingInterval ms.
    public class LifetimeLimitedCache<TKey>
    {
        private readonly ChacheSettings settings;
        private readonly ConcurrentDictionary<TKey, (string Value, DateTime Expires)> entries = new ConcurrentDictionary<TKey, (string, DateTime)>();
        private DateTime nextSweep;

        public LifetimeLimitedCache(ChacheSettings settings)
        {
            this.settings = settings;
            nextSweep = DateTime.UtcNow.AddMilliseconds(settings.CheckingInterval);
        }

        public void Set(TKey key, string value)
        {
            Sweep();
            entries[key] = (value, DateTime.UtcNow + settings.Lifetime);
        }

        public bool TryGet(TKey key, out string value)
        {
            Sweep();
            value = null;
            if (!entries.TryGetValue(key, out var entry) || entry.Expires <= DateTime.UtcNow)
                return false;
            value = entry.Value;
            return true;
        }

        private void Sweep()
        {
            var now = DateTime.UtcNow;
            if (now < nextSweep)
                return;
            nextSweep = now.AddMilliseconds(settings.CheckingInterval);
            foreach (var pair in entries)
                if (pair.Value.Expires <= now)
                    entries.TryRemove(pair.Key, out _);
        }
    }
}
