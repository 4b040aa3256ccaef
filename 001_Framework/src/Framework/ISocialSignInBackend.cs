namespace Framework
{
    /// <summary>
    /// Ponte nativa do login social: o resultado do pedido req volta como evento JSON pelo
    /// SocialLoginCore.Enqueue. (The sign-in bridge; the result of request req comes back queued.)
    /// </summary>
    public interface ISocialSignInBackend
    {
        void SignIn(int req, string provider, string nonce, string clientId);
    }
}
