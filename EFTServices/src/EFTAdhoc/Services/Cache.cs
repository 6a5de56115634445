/*
 * Keeps a process-wide, in-memory map from string keys to time-limited items behind the single
 * Current instance. Each public member locks the instance, and expired entries are removed only
 * when a read finds them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CaldaVel.EFTAdhoc.Services
{
    /**********
     * USAGE:
     * string key = "cache_key";
     * string value = "cache_value";
     * int durationInMinutes = 10;
     * Cache.Current[key] = new CacheItem(TimeSpan.FromMinutes(durationInMinutes), value);
     */
    public class Cache
    {
        public static Cache Current = new Cache();

        private readonly IDictionary<string, CacheItem> cacheItems = new Dictionary<string, CacheItem>();

        private Cache() { }

        /// <summary>
        /// Keeps the first value for a key. An expired entry that is still stored also blocks Add
        /// until a read or Remove evicts it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Add(string key, CacheItem value)
        {
            if (!cacheItems.ContainsKey(key))
            {
                cacheItems.Add(key, value);
            }
        }

        public CacheItem this[string key]
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                // A lookup of a missing or expired key returns null; an expired entry is also
                // deleted here, so the next Add for that key succeeds.
                if (cacheItems.ContainsKey(key))
                {
                    CacheItem item = cacheItems[key];
                    if (item.IsValid())
                    {
                        return cacheItems[key];
                    }
                    else
                    {
                        cacheItems.Remove(key);
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Unlike Add, the indexer setter always replaces any existing entry, valid or not.
                cacheItems[key] = value;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Remove(string key)
        {
            return cacheItems.Remove(key);
        }
    }

    public class CacheItem
    {
        public CacheItem(TimeSpan validDuration, object data)
        {
            this.validDuration = validDuration;
            Data = data;
        }

        private readonly TimeSpan validDuration;
        private readonly DateTime creationDate = DateTime.Now;

        public object Data { private get; set; }

        public object GetData()
        {
            return Data;
        }

        public bool IsValid()
        {
            // Validity uses a strict comparison against local time at construction. A ten-minute
            // item created at time T is valid until just before T plus ten minutes; a zero or
            // negative duration is never valid.
            return creationDate.Add(validDuration) > DateTime.Now;
        }
    }
}
