/*
 * A key-value cache contract: GenerateKey turns a body string into a key, SetCache and
 * GetFromCache store and fetch objects under a key, and ClearCache takes no key.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using System.Security.Cryptography;
using GalleVan.ImagesService.Models;

namespace GalleVan.ImagesService.Services.Cache
{
    public interface ICacheStore
    {
        void SetCache(string key, Object obj);
        string GenerateKey(string body);
        Object GetFromCache(string key);
        Object GetPathFromCache(string key);
        void ClearCache();
    }
}
