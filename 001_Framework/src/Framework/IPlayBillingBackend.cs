namespace Framework
{
    /// <summary>
    /// Ponte nativa da compra pela Play: so chama as APIs; os resultados voltam como eventos JSON
    /// pelo PlayBillingCore.Enqueue. (The store bridge; results come back as queued events.)
    /// </summary>
    public interface IPlayBillingBackend
    {
        void Purchase(string productId, string accountId, string profileId);

        void QueryPurchases();

        void Tick(double now);
    }
}
