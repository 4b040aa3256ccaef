using System;

namespace Framework
{
    /// <summary>
    /// Cunhagem do idToken no IdP falso do laboratorio: done recebe o status HTTP (0 sem resposta)
    /// e o corpo. (Asks the lab's fake IdP for an idToken.)
    /// </summary>
    public interface ISocialMintTransport
    {
        void Mint(string provider, string aud, string sub, string email, string nonce, Action<int, string> done);
    }
}
