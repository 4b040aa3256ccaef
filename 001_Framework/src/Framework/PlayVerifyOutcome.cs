namespace Framework
{
    /// <summary>
    /// O que o nucleo faz com a resposta do verify. (What the core does with a verify answer.)
    /// </summary>
    public enum PlayVerifyOutcome
    {
        Ok,
        Retry,
        Pending,
        NeedSession,
        Final,
    }
}
