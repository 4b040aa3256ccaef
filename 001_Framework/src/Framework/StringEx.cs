/*
 * Extension methods that instantiate the prefab at an asset path through ResourceManager,
 * synchronously or as a request. worldPositionStays defaults to true, and the cache time defaults
 * to ResourceManager's use-default constant.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// An asset path instantiated through ResourceManager.
    /// </summary>
    public static class StringEx
    {
        public static GameObject Instantiate(this string path, Transform parent, bool worldPositionStays = true, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return ResourceManager.Instantiate(path, parent, worldPositionStays, cacheTime);
        }

        public static InstantiateRequest InstantiateAsync(this string path, Transform parent, bool worldPositionStays = true, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT)
        {
            return ResourceManager.InstantiateAsync(path, parent, worldPositionStays, cacheTime);
        }
    }
}
