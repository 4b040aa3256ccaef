/*
 * Groups the requests made through it so they can be released together. Each load goes through
 * ResourceManager and its request is recorded. Dispose disposes every recorded request and empties
 * the list, after which the group can be used again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    public class AssetGroup : IDisposable
    {
        private List<BaseRequest> m_Requests = new List<BaseRequest>();

        public UnityEngine.Object LoadAsset(string path, Type type, float cacheTime = -1f)
        {
            BaseRequest baseRequest = ResourceManager.LoadAsset(path, type, cacheTime);
            m_Requests.Add(baseRequest);
            // Only the asset is returned, but the request stays in the group, so the asset is held
            // until Dispose.
            return baseRequest.asset;
        }

        public BaseRequest LoadAssetAsync(string path, Type type, float cacheTime = -1f)
        {
            BaseRequest baseRequest = ResourceManager.LoadAssetAsync(path, type, cacheTime);
            m_Requests.Add(baseRequest);
            return baseRequest;
        }

        public void Dispose()
        {
            for (int i = 0; i < m_Requests.Count; i++)
            {
                m_Requests[i].Dispose();
            }
            m_Requests.Clear();
        }
    }
}
