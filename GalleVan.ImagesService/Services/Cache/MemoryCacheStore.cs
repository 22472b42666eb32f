/*
 * Caches objects themselves in memory, keyed by the given string and expiring per CacheHelper's
 * settings. Unlike the file store it has no backing file and does not support path lookup. Its
 * clear step disposes any disposable values before removing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace GalleVan.ImagesService.Services.Cache
{
    public class MemoryCacheStore : ICacheStore
    {
        private readonly MemoryCache memoryCache = new MemoryCache("PKIMemoryCache");
        public string GenerateKey(String body)
        {
            return body;
        }

        public object GetFromCache(String key)
        {
            // Returns null when the key is absent or has expired.
            return memoryCache[key];
        }

        public void SetCache(String key, object obj)
        {
            var policy = new CacheItemPolicy();
            if (CacheHelper.ExpirationTypeFromSetting
                == CacheHelper.ExpirationType.SlidingExpiration)
            {
                policy.SlidingExpiration = new TimeSpan(0, 0, CacheHelper.ExpirationTimeFromSetting);
            }
            else
            {
                policy.AbsoluteExpiration = DateTimeOffset.Now + new TimeSpan(0, 0, CacheHelper.ExpirationTimeFromSetting);
            }
            // A policy may hold either an update callback or a removal callback, not both. The
            // update callback runs just before an entry is removed for expiry, and here it only
            // writes a console line.
            policy.UpdateCallback = CacheEntryUpdateCallback;

            memoryCache.Set(key, obj, policy);
        }

        public void ClearCache()
        {
            memoryCache.ToList().ForEach((a) =>
            {
                var value = memoryCache[a.Key];
                var disp = value as IDisposable;
                if(disp != null)
                    disp.Dispose();
                memoryCache.Remove(a.Key);
            });
        }

        public object GetPathFromCache(String key)
        {
            throw new System.NotSupportedException();
        }

        void CacheEntryUpdateCallback(CacheEntryUpdateArguments arguments)
        {
            lock (this)
            {
                System.Console.WriteLine("Removing a item from cache");
            }
        }
    }
}
