/*
 * Holds one purchase record. state is meant to hold one of the State constants, 0 to 2, though
 * nothing here enforces that.
 */
namespace Framework
{
    /// <summary>
    /// Dados de uma compra do Google Play.
    /// </summary>
    public sealed class PlayPurchase
    {
        public const int StateUnspecified = 0;
        public const int StatePurchased = 1;
        public const int StatePending = 2;

        public string productId;
        public string purchaseToken;
        public string orderId;
        public string packageName;
        public int state;
        public bool acknowledged;
        public string accountId;
        public string profileId;
    }
}
