namespace Framework
{
    /// <summary>
    /// Ponte nativa da avaliacao: so chama as APIs; o resultado volta pelo PlayReviewCore.Enqueue.
    /// (The review bridge; results come back as queued events.)
    /// </summary>
    public interface IPlayReviewBackend
    {
        void RequestAndLaunch();

        void OpenStorePage();
    }
}
