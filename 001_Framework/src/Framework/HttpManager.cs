using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Framework
{
    public class HttpManager
    {
        private static HttpManager s_Instance;

        public static HttpManager instance => s_Instance ?? (s_Instance = new HttpManager());

        public void HttpRequest(string url)
        {
            MainShim.StartCoroutine(GetRequest(url));
        }

        public void HttpPost(string url, WWWForm form)
        {
            MainShim.StartCoroutine(PostRequest(url, form));
        }

        private IEnumerator GetRequest(string url)
        {
            using (UnityWebRequest r = UnityWebRequest.Get(url))
            {
                yield return r.SendWebRequest();
            }
        }

        private IEnumerator PostRequest(string url, WWWForm form)
        {
            using (UnityWebRequest r = UnityWebRequest.Post(url, form))
            {
                yield return r.SendWebRequest();
            }
        }
    }
}
