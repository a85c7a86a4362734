// Plain stand-in of the in-app billing plug-in (Plugin.InAppBilling), which no registry here serves:
// billing is not rebuilt. It answers unpaid: a purchase gives no purchase, unless a test's own call
// to InAppBillingStandIn sets the next answer (a purchase, or a purchase error).
namespace Plugin.InAppBilling
{
    public enum ItemType
    {
        Subscription,
    }

    public enum PurchaseError
    {
        AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed,
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
    }

    public class InAppBillingPurchaseException(PurchaseError error) : Exception(error.ToString())
    {
        public PurchaseError PurchaseError { get; } = error;
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
        Task DisconnectAsync();
    }

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingStandIn();
    }

    public class InAppBillingStandIn : IInAppBilling
    {
        static InAppBillingPurchase nextPurchase;
        static PurchaseError? nextError;

        public static bool IsConnected { get; private set; }

        /// <summary>For a test's own call only: the next purchase answers with this purchase.</summary>
        public static void SetNextPurchase(InAppBillingPurchase purchase) => nextPurchase = purchase;

        /// <summary>For a test's own call only: the next purchase fails with this error.</summary>
        public static void SetNextError(PurchaseError error) => nextError = error;

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(IsConnected = true);

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
        {
            var (purchase, error) = (nextPurchase, nextError);
            (nextPurchase, nextError) = (null, null);
            return error is PurchaseError e ? throw new InAppBillingPurchaseException(e) : Task.FromResult(purchase);
        }

        public Task DisconnectAsync()
        {
            IsConnected = false;
            return Task.CompletedTask;
        }
    }
}
