/*
 * Handles two separate jobs: decoding signed app-store server notifications and running an in-app
 * subscription purchase. Decoding reads the outer JSON's signedPayload and verifies it as a JWT
 * whose x5c chain must end at the embedded root certificate. It then decodes the nested signed
 * transaction and renewal tokens into the result. TryPurchase first asks the backend whether the
 * user may buy, then connects billing, purchases and invokes the callback, disconnecting in a
 * finally block once the connection was attempted.
 */
using dalnefen.ScorpioPlayer.Core;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling;
using dalnefen.ScorpioPlayerNativeHandler;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SubscriptionPurchase
    {
        private readonly string productId;
        /// <summary>
        /// Sent as the type query parameter to the CanPurchase check.
        /// </summary>
        private readonly int type;
        private readonly string baseUrl;

        public SubscriptionPurchase(string productId, int type, string baseUrl)
        {
            this.productId = productId;
            this.type = type;
            this.baseUrl = baseUrl;
        }

        public static ResponseBodyV2DecodedPayload DecodeAppStoreServerNotificationsTyped(string payload)
        {
            // Deserializes the merged JSON produced below into the typed payload model.
            return DecodeAppStoreServerNotifications(payload).FromJSONObject<ResponseBodyV2DecodedPayload>();
        }
        public static string DecodeAppStoreServerNotifications(string payload)
        {
            // The root certificate as base64 DER; every decoded token's chain must end at exactly
            // these bytes.
            const string cert1 = @"MIICQzCCAcmgAwIBAgIILcX8iNLFS5UwCgYIKoZIzj0EAwMwZzEbMBkGA1UEAwwSQXBwbGUgUm9vdCBDQSAtIEczMSYwJAYDVQQLDB1BcHBsZSBDZXJ0aWZpY2F0aW9uIEF1dGhvcml0eTETMBEGA1UECgwKQXBwbGUgSW5jLjELMAkGA1UEBhMCVVMwHhcNMTQwNDMwMTgxOTA2WhcNMzkwNDMwMTgxOTA2WjBnMRswGQYDVQQDDBJBcHBsZSBSb290IENBIC0gRzMxJjAkBgNVBAsMHUFwcGxlIENlcnRpZmljYXRpb24gQXV0aG9yaXR5MRMwEQYDVQQKDApBcHBsZSBJbmMuMQswCQYDVQQGEwJVUzB2MBAGByqGSM49AgEGBSuBBAAiA2IABJjpLz1AcqTtkyJygRMc3RCV8cWjTnHcFBbZDuWmBSp3ZHtfTjjTuxxEtX/1H7YyYl3J6YRbTzBPEVoA/VhYDKX1DyxNB0cTddqXl5dvMVztK517IDvYuVTZXpmkOlEKMaNCMEAwHQYDVR0OBBYEFLuw3qFYM4iapIqZ3r6966/ayySrMA8GA1UdEwEB/wQFMAMBAf8wDgYDVR0PAQH/BAQDAgEGMAoGCCqGSM49BAMDA2gAMGUCMQCD6cHEFl4aXTQY2e3v9GwOAEZLuN+yRhHFD/3meoyhpmvOwgPUnPWTxnS4at+qIxUCMG1mihDK1A3UT82NQz60imOlM27jbdoXt2QfyFMm+YhidDkLF1vLUagM6BgD56KyKA==";
            // The notification body is JSON with a signedPayload string property; the anonymous
            // type only shapes deserialization.
            var jsonObjectPayload = payload.FromJSONObject(new { signedPayload = string.Empty }).signedPayload;

            var serializer = new JsonNetSerializer();
            var provider = new UtcDateTimeProvider();
            var validator = new JwtValidator(serializer, provider);
            var urlEncoder = new JwtBase64UrlEncoder();
            var rootCertificate = new X509Certificate2(cert1.FromBase64ToBytes());

            var result = DecodeSigned(jsonObjectPayload, rootCertificate, serializer, validator, urlEncoder);
            // Nested tokens are decoded only when the outer payload decoded to a non-empty result.
            if (result.IsNotEmptyItems())
            {
                var renewalInfoInfoChart = result.FromJSONObjectKeys("data", "signedTransactionInfo");
                if (renewalInfoInfoChart.IsNotEmptyItems())
                {
                    var items = DecodeSigned(renewalInfoInfoChart, rootCertificate, serializer, validator, urlEncoder);
                    var jo = result.FromJObject();
                    // The decoded transaction JSON is attached to the top-level object under
                    // signedTransactionInfo, and the string is rebuilt so the renewal lookup below
                    // works on it.
                    jo.AddPropertyObject("signedTransactionInfo", items.FromJObject());
                    result = jo.ToJSONString();
                }

                // Reads from the possibly rebuilt result, so both decodings end up in one
                // document.
                var renewalInfo = result.FromJSONObjectKeys("data", "signedRenewalInfo");
                if (renewalInfo.IsNotEmptyItems())
                {
                    var items = DecodeSigned(renewalInfo, rootCertificate, serializer, validator, urlEncoder);
                    var jo = result.FromJObject();
                    jo.AddPropertyObject("signedRenewalInfo", items.FromJObject());
                    result = jo.ToJSONString();
                }

            }

            return result;
        }

        private static string DecodeSigned(string token, X509Certificate2 root, JsonNetSerializer serializer, JwtValidator validator, JwtBase64UrlEncoder urlEncoder)
        {
            // The JWT header is the first dot-separated segment, base64url-encoded JSON; its x5c
            // array lists base64 DER certificates, leaf first.
            var header = JObject.Parse(System.Text.Encoding.UTF8.GetString(urlEncoder.Decode(token.Split('.')[0])));
            var chainCerts = header["x5c"]?.ToObject<string[]>();
            if (chainCerts == null || chainCerts.Length == 0)
            {
                throw new CryptographicException("Missing certificate chain.");
            }

            var leaf = new X509Certificate2(Convert.FromBase64String(chainCerts[0]));
            using (var chain = new X509Chain())
            {
                // With these flags Build does not decide trust; trust comes from the byte
                // comparison with the embedded root below.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                for (int i = 1; i < chainCerts.Length; i++)
                {
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(Convert.FromBase64String(chainCerts[i])));
                }
                // The root is added to the extra store so Build can complete the chain even when
                // the root is missing from the system store.
                chain.ChainPolicy.ExtraStore.Add(root);

                // The last chain element is the root, and it must match the embedded certificate's
                // raw bytes exactly, otherwise decoding throws.
                if (!chain.Build(leaf) || chain.ChainElements.Count == 0 ||
                    !chain.ChainElements[chain.ChainElements.Count - 1].Certificate.RawData.SequenceEqual(root.RawData))
                {
                    throw new CryptographicException("Certificate chain is not valid.");
                }
            }

            // The signature is checked with ES256 using the leaf certificate's public key.
            IJwtAlgorithm algorithm = new ES256Algorithm(leaf);
            var decoder = new JwtDecoder(serializer, validator, urlEncoder, algorithm);
            // Passing true verifies the signature and runs the validator's time checks before the
            // payload JSON is returned.
            return decoder.Decode(token, (byte[])null, true);
        }

        public async Task<SubscripotionPurchaseResult> TryPurchase(string userId,
            Action<InAppBillingPurchase> callback)
        {
            var billing = CrossInAppBilling.Current;
            var result = new SubscripotionPurchaseResult();

            // An empty user id returns a default result with no message, error or purchase.
            if (userId.IsEmptyItems())
            {
                return result;
            }

            // This is the backend check: an empty reply or a case-insensitive "False" stops the
            // purchase with a translatable message.
            var canPurchase = await $"{baseUrl}/api/Subscription/CanPurchase?userId={userId}&type={type}".GetUrlStringAsync().ConfigureAwait(false);
            if (canPurchase.IsEmptyItems() || canPurchase.IsEqualToInsensitive(false.ToString()))
            {
                result.Message = new SetttingsGroup.Translatable() { Key = "UserIdNotExistsOrPurchased", DisplayName = "User not registerd or already own the subscription" };
                return result;
            }

            try
            {
                // A failed connect returns the default result, and the finally block still
                // disconnects.
                if (!await billing.ConnectAsync(true))
                {
                    return result;
                }


                var purchase = await billing.PurchaseAsync(productId, ItemType.Subscription, userId);

                // A null purchase counts as the user backing out and is flagged with
                // DidNotPurchase.
                if (purchase == null)
                {
                    result.DidNotPurchase = true;
                    return result;
                }
                // The callback runs only for a completed purchase, before billing is disconnected.
                callback?.Invoke(purchase);
            }
            catch (InAppBillingPurchaseException ex)
            {
                string message = string.Empty;
                //Something went wrong with the purchase, let's see what it was
                result.Message = new SetttingsGroup.Translatable() { Key = ex.PurchaseError.ToString() };
                // Known errors get fixed English display text; any other error shows its name as
                // DisplayName, because message is still empty at that point.
                switch (ex.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailable. Try again later.";
                        result.Message.DisplayName = message;
                        break;

                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable, please try again later.";
                        result.Message.DisplayName = message;
                        break;

                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid, please try again.";
                        result.Message.DisplayName = message;
                        break;

                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed, please try again.";
                        result.Message.DisplayName = message;
                        break;

                    default:
                        result.Message.DisplayName = message.IfEmptyUse(result.Message.Key);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any other exception is stored rather than rethrown, so callers must check Error.
                result.Error = ex;
            }
            finally
            {
                // Runs after every path inside the try, including the early return on a failed
                // connect.
                await billing.DisconnectAsync();
            }

            return result;
        }
    }
}
