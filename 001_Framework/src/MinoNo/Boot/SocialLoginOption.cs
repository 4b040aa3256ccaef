using System;
using Framework;
using UnityEngine;
using UnityEngine.Networking;

namespace MinoNo.Boot
{
    // Instala o login social do jogo: le as opcoes do BootConfig, escolhe o backend
    // (falso de laboratorio ou nenhum) e publica o SocialLoginCore.
    public sealed class SocialLoginOption : MonoBehaviour, ISocialMintTransport
    {
        SocialLoginCore m_Core;
        string m_MintUrl;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (MinoNoBoot.instance == null) return;

            BootConfig config = MinoNoBoot.instance.config;
            SocialLoginEnv env = new SocialLoginEnv
            {
                platform = CurrentPlatform(),
                prod = config != null && config.Prod,
                googleSignIn = BootConfig.Get("GoogleSignIn", "") == "1",
                appleSignIn = BootConfig.Get("AppleSignIn", "") == "1",
                packageName = Application.identifier,
            };

            string fake = BootConfig.Get("FakeSocial", "");
            if (!string.IsNullOrEmpty(fake))
            {
                if (env.prod)
                    BootLog.Write("social", "FakeSocial ignorado no modo producao");
                else if (SocialLoginRules.NormalizeFake(fake) == null)
                    BootLog.Write("social", "FakeSocial invalido (" + fake + "): ignorado");
                else
                    env.fake = SocialLoginRules.NormalizeFake(fake);
            }

            GameObject host = new GameObject("MinoNoSocialLogin");
            UnityEngine.Object.DontDestroyOnLoad(host);
            SocialLoginOption self = host.AddComponent<SocialLoginOption>();

            ISocialSignInBackend backend = null;
            if (!string.IsNullOrEmpty(env.fake))
            {
                // URL de cunhagem: a do config (FakeSocialUrl); sem ela, a do host de
                // laboratorio; sem as duas, o backend falso segue sem IdP.
                self.m_MintUrl = BootConfig.Get("FakeSocialUrl", "");
                LabHost labHost = MinoNoBoot.instance.lab;
                if (string.IsNullOrEmpty(self.m_MintUrl) && labHost != null)
                    self.m_MintUrl = labHost.Map("https://" + labHost.host + "/lab/oauth/mint");
                backend = new FakeSocialBackend(env.fake, delegate(string json) { self.m_Core.Enqueue(json); },
                    string.IsNullOrEmpty(self.m_MintUrl) ? null : self);
            }
            else if (env.platform == SocialPlatform.Android && env.prod && env.googleSignIn)
            {
                // Android de producao com GoogleSignIn: sem backend nativo.
            }
            else if (env.platform == SocialPlatform.IOS && env.prod)
            {
                _ = env.appleSignIn; // sem backend
            }

            self.m_Core = new SocialLoginCore(backend, env,
                delegate(string m) { BootLog.Write("social", m); },
                delegate() { return Time.realtimeSinceStartup; });
            SocialLogin.core = self.m_Core;
            BootLog.Write("social", "login social: google=" + Show(self.m_Core.Mode("google"))
                + " apple=" + Show(self.m_Core.Mode("apple"))
                + " (" + env.platform + (env.prod ? ", prod" : ", laboratorio")
                + (env.googleSignIn ? ", GoogleSignIn=1" : "")
                + (env.appleSignIn ? ", AppleSignIn=1" : "")
                + (string.IsNullOrEmpty(env.fake)
                    ? "" : ", FALSO de laboratorio " + env.fake + (string.IsNullOrEmpty(self.m_MintUrl) ? " sem IdP falso" : " via " + self.m_MintUrl))
                + ")");
        }

        static string Show(string mode)
        {
            return string.IsNullOrEmpty(mode) ? "(sem)" : mode;
        }

        // Plataforma do build: Android/iOS pelos simbolos do Unity, senao desktop.
        static SocialPlatform CurrentPlatform()
        {
#if UNITY_ANDROID
            return SocialPlatform.Android;
#elif UNITY_IOS
            return SocialPlatform.IOS;
#else
            return SocialPlatform.Desktop;
#endif
        }

        void Update()
        {
            if (m_Core != null) m_Core.Tick();
        }

        // Cunhagem do backend falso: POST de formulario na URL configurada.
        public void Mint(string provider, string aud, string sub, string email, string nonce, Action<int, string> done)
        {
            StartCoroutine(MintRoutine(m_MintUrl, provider, aud, sub, email, nonce, done));
        }

        static System.Collections.IEnumerator MintRoutine(string url, string provider, string aud, string sub, string email, string nonce, Action<int, string> done)
        {
            WWWForm form = new WWWForm();
            form.AddField("provider", provider ?? "");
            form.AddField("aud", aud ?? "");
            form.AddField("sub", sub ?? "");
            form.AddField("email", email ?? "");
            form.AddField("nonce", nonce ?? "");
            using (UnityWebRequest req = UnityWebRequest.Post(url, form))
            {
                req.SetRequestHeader("User-Agent", ProdHost.UserAgent);
                req.timeout = 15;
                yield return req.SendWebRequest();
                bool transport = req.result == UnityWebRequest.Result.ConnectionError || req.responseCode == 0;
                done(transport ? 0 : (int)req.responseCode, req.downloadHandler != null ? req.downloadHandler.text : "");
            }
        }
    }
}
