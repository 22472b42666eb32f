/*
 * Reads the cache expiration mode and length once from app settings in the static constructor. It
 * then hands out one lazily created cache store per name, so every caller that asks for the same
 * name shares that store's contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using log4net;
using GalleVan.ImagesService.App_Start;
using System.Configuration;

namespace GalleVan.ImagesService.Services.Cache
{
    public class CacheHelper
    {
        private static readonly ILog Log = IoC.Get<ILog>();
        public static readonly int ExpirationTimeFromSetting;
        public static readonly ExpirationType ExpirationTypeFromSetting;

        static CacheHelper()
        {
            // If parsing fails, TryParse leaves the out field at its default, SlidingExpiration,
            // so only an error is logged.
            if (!Enum.TryParse(ConfigurationManager.AppSettings["ExpirationType"], out ExpirationTypeFromSetting))
            {
                Log.Error("the ExpirationType setting value is not supported");
            }

            if (!int.TryParse(ConfigurationManager.AppSettings["ExpirationTime"], out ExpirationTimeFromSetting))
            {
               Log.Error("the ExpirationTime setting value is not integer");
                // Falls back to 3600 seconds (one hour). The stores read this number as seconds,
                // so a setting of "120" means two minutes.
                ExpirationTimeFromSetting = 60*60;
            }
        }

        public enum ExpirationType
        {
            SlidingExpiration,
            AbsoluteExpiration
        }

        private static Dictionary<String, ICacheStore> _cacheStores = new Dictionary<string, ICacheStore>();
        public static T GetByName<T>(String key) where T : class, ICacheStore, new()
        {
            ICacheStore ic = null;
            // The lock serializes lookups, so two threads cannot both create a store for a new
            // name.
            lock (Log)
            {
                if (!_cacheStores.TryGetValue(key, out ic))
                {
                    ic = new T();
                    _cacheStores[key] = ic;
                }
            }

            // If the name already holds a store of another type, the as-cast gives null.
            return ic as T;
        }
    }
}
