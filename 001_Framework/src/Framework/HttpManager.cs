/*
 * Sends GET and form POST requests as coroutines on MainShim, through a shared instance created on
 * first use. The overloads without a callback send the request and ignore the response. Those with
 * a callback pass the response code and body text once the request ends, and the request is
 * disposed right after.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    public class HttpManager
    {
        private static HttpManager s_Instance;

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public static HttpManager instance => s_Instance ?? (s_Instance = new HttpManager());

        public void HttpRequest(string url)
        {
            MainShim.StartCoroutine(GetRequest(url));
        }

        public void HttpPost(string url, WWWForm form)
        {
            MainShim.StartCoroutine(PostRequest(url, form));
        }

        /// <summary>
        /// callback gets the response code (0 when no answer came) and the answered text.
        /// </summary>
        public void HttpRequest(string url, Action<long, string> callback)
        {
            MainShim.StartCoroutine(GetRequest(url, callback));
        }

        public void HttpPost(string url, WWWForm form, Action<long, string> callback)
        {
            MainShim.StartCoroutine(PostRequest(url, form, callback));
        }

        private IEnumerator GetRequest(string url, Action<long, string> callback = null)
        {
            using (UnityWebRequest r = UnityWebRequest.Get(url))
            {
                yield return r.SendWebRequest();
                // Called after any finish, success or error, before the using block disposes the
                // request.
                callback?.Invoke(r.responseCode, r.downloadHandler.text);
            }
        }

        private IEnumerator PostRequest(string url, WWWForm form, Action<long, string> callback = null)
        {
            using (UnityWebRequest r = UnityWebRequest.Post(url, form))
            {
                yield return r.SendWebRequest();
                callback?.Invoke(r.responseCode, r.downloadHandler.text);
            }
        }
    }
}
