using System.Security.Cryptography;

namespace Framework
{
    // Ambiente do alvo de login social (plataforma, prod, modos de sinal e
    // pontes).
    public sealed class SocialLoginEnv
    {
        /// <summary>
        /// A plain field bag with no logic; every field starts at its default.
        /// </summary>
        public SocialPlatform platform;
        public bool prod;
        public bool googleSignIn;
        public bool appleSignIn;
        public string packageName;
        public bool googleBridge;
        public bool appleBridge;
        public string fake;
    }
}
