/*
 * Models for subscription purchases: an extension that turns a millisecond Unix timestamp into a
 * UTC DateTime, a purchase-result object, a nested payload shape with names like those of App
 * Store server notifications, and a status enum. The payload keeps each piece of signed
 * transaction and renewal data twice: as a raw string under data and as a typed object at the top
 * level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14;

public static class DateTimeExtensions
{
	/// <summary>
	/// Counts the value as milliseconds from 1970-01-01 00:00 UTC, so the result has Kind Utc. For
	/// example, 86400000 gives 1970-01-02 00:00 UTC, and a negative value gives a date before 1970.
	/// </summary>
	public static DateTime FromEpochTime(this long epochTime)
	{
		DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		return dt.AddMilliseconds(epochTime);
	}
}

public class SubscripotionPurchaseResult
{
	/// <summary>
	/// Default: false
	/// </summary>
	public bool DidNotPurchase { get; set; }

	/// <summary>
	/// null => full version purchased
	/// </summary>
	public ITranslatable? Message { get; set; }

	/// <summary>
	/// exception => Purchase error.
	/// This property is not json serialized.
	/// </summary>
	[Newtonsoft.Json.JsonIgnore]
	public Exception? Error { get; set; }
}

public class ResponseBodyV2DecodedPayload
{
	public string notificationType { get; set; }
	public string subtype { get; set; }
	public string notificationUUID { get; set; }
	/// <summary>
	/// The signedTransactionInfo and signedRenewalInfo strings in Data are separate from the
	/// top-level properties with the same names, which are typed as the nested classes below.
	/// Nothing here links or fills one from the other.
	/// </summary>
	public Data data { get; set; }
	public string version { get; set; }
	public long signedDate { get; set; }

	public class Data
	{
		public int appAppleId { get; set; }
		public string bundleId { get; set; }
		public string bundleVersion { get; set; }
		public string environment { get; set; }
		public string signedTransactionInfo { get; set; }
		public string signedRenewalInfo { get; set; }
		public int status { get; set; }
	}

	public Signedtransactioninfo signedTransactionInfo { get; set; }
	public Signedrenewalinfo signedRenewalInfo { get; set; }

	public class Signedtransactioninfo
	{
		public string transactionId { get; set; }
		public string originalTransactionId { get; set; }
		public string webOrderLineItemId { get; set; }
		public string bundleId { get; set; }
		public string productId { get; set; }
		public string subscriptionGroupIdentifier { get; set; }
		public long purchaseDate { get; set; }
		public long originalPurchaseDate { get; set; }
		public long expiresDate { get; set; }
		public int quantity { get; set; }
		public string type { get; set; }
		public string appAccountToken { get; set; }
		public string inAppOwnershipType { get; set; }
		public long signedDate { get; set; }
		public string environment { get; set; }
		public string transactionReason { get; set; }
		public string storefront { get; set; }
		public string storefrontId { get; set; }
		public int price { get; set; }
		public string currency { get; set; }
	}

	public class Signedrenewalinfo
	{
		public string originalTransactionId { get; set; }
		public string autoRenewProductId { get; set; }
		public string productId { get; set; }
		public int autoRenewStatus { get; set; }
		public bool isInBillingRetryPeriod { get; set; }
		public long signedDate { get; set; }
		public string environment { get; set; }
		public long recentSubscriptionStartDate { get; set; }
		public long renewalDate { get; set; }
	}


}

/// <summary>
/// Members start at 1, so default(SubscriptionStatus), which is 0, matches no named status.
/// </summary>
public enum SubscriptionStatus
{
	Active = 1,
	Expired = 2,
	BillingRetry = 3,
	BillingGrace = 4,
	Revoked = 5
}
