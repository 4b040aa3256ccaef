namespace Framework
{
    /// <summary>
    /// Plataforma do build para o login social. (Build platform for social sign-in.)
    /// </summary>
    public enum SocialPlatform
    {
        Desktop,
        Android,
        IOS,
    }
}
