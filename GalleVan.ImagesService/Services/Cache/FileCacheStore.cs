/*
 * Keeps file paths in an in-memory cache with the expiration configured in CacheHelper, and ties
 * each file's lifetime to its entry. Reads open the file for shared reading, and when an entry
 * leaves the cache, the removal callback deletes the file on disk. The same instance lock guards
 * opening in GetFromCache, the raw lookup in GetPathFromCache and deletion in the callback, so a
 * file is not opened and deleted at the same moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.IO;
using log4net;
using GalleVan.ImagesService.App_Start;

namespace GalleVan.ImagesService.Services.Cache
{
    public class FileCacheStore : ICacheStore
    {
        private static readonly ILog Log = IoC.Get<ILog>();
        /// <summary>
        /// controlling items expiration
        /// </summary>
        private readonly MemoryCache memoryCacheForFileName = new MemoryCache("PKIMemoryCache");

        public string GenerateKey(string body)
        {
            return body;
        }

        /// <summary>
        /// this functions touches the sliding duration percentage
        /// </summary>
       public object GetFromCache(string key)
       {
           lock (this)
           {
               var value = memoryCacheForFileName[key];
               if (value == null) return null;
               var pathFromCache = value.ToString();
               
               try
               {
                   // The stream is returned open, and the caller owns it and must dispose it.
                   // While it is open, File.Delete in the removal callback fails because the share
                   // mode allows only reading, and that failure is only logged.
                   return File.Open(pathFromCache, FileMode.Open, FileAccess.Read, FileShare.Read);
               }
               catch (Exception ex)
               {
                   Log.ErrorFormat("Failed to open cached file: {0}.", pathFromCache);
                   Log.Error(ex.Message, ex);
                   return null; // if some exception happens when open, just return null so that we can recreate the file.
               }
           }
       }

        /// <summary>
        /// sets cache and the value against the URL Request.
        /// </summary>
        public void SetCache(String key, object obj)
        {
            var policy = new CacheItemPolicy();
            if (CacheHelper.ExpirationTypeFromSetting
                == CacheHelper.ExpirationType.SlidingExpiration)
            {
                // Example: with the default 3600, an entry stays as long as it is read at least
                // once an hour.
                policy.SlidingExpiration = new TimeSpan(0, 0, CacheHelper.ExpirationTimeFromSetting);
            }
            else
            {
                // Absolute expiry is fixed at insertion time and is not extended by reads.
                policy.AbsoluteExpiration = DateTimeOffset.Now + new TimeSpan(0, 0, CacheHelper.ExpirationTimeFromSetting);
            }
            policy.RemovedCallback = CacheEntryRemovedCallback;

            memoryCacheForFileName.Set(key, obj, policy);
        }

       /// <summary>
       /// deletes all cache that held by in this store
       /// </summary>
       public void ClearCache()
       {
           memoryCacheForFileName.ToList().ForEach((a) =>
           {
               var value = memoryCacheForFileName[a.Key];
               var disp = value as IDisposable;
               if (disp != null)
                   disp.Dispose();
               // Remove fires the removal callback, so clearing also deletes each cached file from
               // disk.
               memoryCacheForFileName.Remove(a.Key);
           });
       }

        public object GetPathFromCache(String key)
        {
            lock (this)
            {
                var value = memoryCacheForFileName[key];
                // Returns the stored value, normally the path, without opening the file.
                return value;
            }
        }

       /// <summary>
       /// once cache item expires. I will try delete the file.
       /// </summary>
       private void CacheEntryRemovedCallback(CacheEntryRemovedArguments arguments)
       {
           lock (this)
           {
               // The stored value's text is taken as the file path, matching what SetCache stored.
               String filePath = arguments.CacheItem.Value.ToString();
               try
               {
                   if (File.Exists(filePath))
                   {
                       File.Delete(filePath);
                   }
               }
               catch (Exception ex)
               {
                   Log.ErrorFormat("Failed to delete cached file: {0}.", filePath);
                   Log.Error(ex.Message, ex);
               }
           }
       }
    }
}
