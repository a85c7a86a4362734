/*
 * Tests the library's telemetry and subscription purchase against the shared stub server, whose
 * recorded requests are read back over HTTP. The telemetry test builds events from fixed settings
 * and device values, sends every kind of item, then polls the stub's /ai/received list and its
 * /queue/received list to check what arrived and what was filtered out. The purchase test feeds
 * the stub a list of allowed users and steers billing through InAppBillingStandIn. The
 * notification test builds signed payloads whose header has no certificate chain or a chain that
 * does not reach the built-in root.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using Newtonsoft.Json.Linq;
using Plugin.InAppBilling;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Toolkit14.Tests;

/// <summary>
/// The host's library calls: telemetry and subscription purchase.
/// </summary>
[Collection("stub")]
public class AppTests(StubFixture stub)
{
    /// <summary>
    /// Fixed identity values that the launched event must carry as UserId, ProfileId and
    /// DeviceCode; UserIDTracker has a setter because the library writes it when it is empty.
    /// </summary>
    class Settings : IAppSettings
    {
        public string UserID => "user-1";
        public int ProfileID => 7;
        public string DeviceCode => "device-1";
        public string SessionId => "session-1";
        public string UserIDTracker { get; set; }
    }

    class Device : IDeviceInfoProvider
    {
        public object DeviceFamily => "Desktop";
        public string Model => "Model-X";
        public string Manufacturer => "Maker";
        public string Name => "Box";
        public string Language => "en";
        public object Platform => "Linux";
        public object Idiom => "Desktop";
        public object DeviceType => "Physical";
        public string PackageName => "player";
        public bool Sideload => false;
        public Version Version => new(1, 2, 3, 4);
        public string VersionString => "1.2.3.4";
        public Dictionary<string, string> RuntimeFlags => new() { ["Beta"] = "on" };
    }

    /// <summary>
    /// The connection string comes from each test, so the IngestionEndpoint can point at the stub.
    /// </summary>
    class Keys(string connectionString) : IAIKeyProvider
    {
        public string AuthenticationApiKey => null;
        public string ConnectionString => connectionString;
        public bool TrackDependency => false;
    }

    [Fact]
    public async Task TelemetryArrivesWithDeviceAndUserButNotWhenIgnored()
    {
        // The metrics message checked at the end is read back from the stub's /queue endpoint,
        // which this variable points at.
        Environment.SetEnvironmentVariable("TOOLKIT14_QUEUE", $"{stub.Url}/queue");
        var settings = new Settings();
        // This instance is thrown away; it only shows that an empty tracker is filled with the
        // DeviceCode.
        new AICustomEvent(settings, new Device(), new Keys($"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint={stub.Url}/"));
        Assert.Equal("device-1", settings.UserIDTracker);
        settings.UserIDTracker = "stored-tracker";
        // With a tracker already stored, a new instance keeps it, and the launched event must
        // carry it as ai.user.id.
        var events = new AICustomEvent(settings, new Device(), new Keys($"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint={stub.Url}/"));
        Assert.Equal("stored-tracker", settings.UserIDTracker);

        using (events.StartOp("op-1")) { }
        events.TrackEvent(CustomEventNames.AppLaunched, new() { ["k"] = "v" });
        // HotkeyPressed, and a command event naming OpenContextMenuCommand, must never reach the
        // stub, as checked below.
        events.TrackEvent(CustomEventNames.HotkeyPressed);
        events.TrackEvent("IgnoredCommand", new() { ["CommaneName"] = "OpenContextMenuCommand" });
        events.TrackTrace("trace-1");
        events.TrackError(new InvalidOperationException("boom-1"));
        events.TrackView(CustomPageViewNames.SettingsPage);
        events.TrackMetrics("metric-1", 5, 2, null);
        // The bytes 0,5,0,7 are expected back as Bits "0101" (one digit per byte, 1 where it is
        // non-zero), as Bytes "0,5,0,7" and as Ticks "2".
        events.TrackMetrics("bits-1", new byte[] { 0, 5, 0, 7 }, null, null, null);

        string[] received = [];
        // Delivery is not immediate, so this polls once a second, up to 90 times, until both
        // metric-1 and boom-1 appear; the other names are expected to have arrived by then.
        for (var i = 0; i < 90 && !(received.Any(c => c.Contains("metric-1")) && received.Any(c => c.Contains("boom-1"))); i++)
        {
            await Task.Delay(1000);
            received = JArray.Parse(await $"{stub.Url}/ai/received".GetUrlStringAsync()).Select(c => (string)c).ToArray();
        }
        // Single also checks that the launch was sent exactly once.
        var launchedEvent = JObject.Parse(received.Single(c => c.Contains("\"AppLaunched\"")));
        Assert.Equal("stored-tracker", (string)launchedEvent["tags"]["ai.user.id"]);
        var launched = launchedEvent["data"]["baseData"]["properties"];
        Assert.Equal(("v", "Model-X", "user-1", "7", "device-1", "1.2.3.4", "on"), ((string)launched["k"], (string)launched["DeviceInfoModel"],
            (string)launched["UserId"], (string)launched["ProfileId"], (string)launched["DeviceCode"], (string)launched["AppVersion"], (string)launched["RuntimeFlags_Beta"]));
        foreach (var name in new[] { "trace-1", "boom-1", "SettingsPage", "metric-1", "op-1" }) Assert.Contains(received, c => c.Contains(name));
        Assert.DoesNotContain(received, c => c.Contains("HotkeyPressed") || c.Contains("IgnoredCommand"));

        // Exactly one message must be on the metrics queue; its Payload is base64 of gzipped JSON.
        var message = JArray.Parse(await $"{stub.Url}/queue/received".GetUrlStringAsync()).Single(c => (string)c["queue"] == "metrics");
        var payload = Convert.FromBase64String((string)JObject.Parse((string)message["body"])["Payload"]);
        using var gzip = new StreamReader(new System.IO.Compression.GZipStream(new MemoryStream(payload), System.IO.Compression.CompressionMode.Decompress));
        var metric = JObject.Parse(gzip.ReadToEnd());
        Assert.Equal(("bits-1", "0101", "0,5,0,7", "2"), ((string)metric["Name"], (string)metric["Properties"]["Bits"], (string)metric["Properties"]["Bytes"], (string)metric["Properties"]["Ticks"]));
    }

    [Fact]
    public async Task PurchaseNeedsTheBackendsYesAndBilling()
    {
        // Only allowed-user passes the stub's subscription check.
        stub.Write("subscription.users", "allowed-user\n");
        var purchase = new SubscriptionPurchase("product-1", 1, stub.Url);
        InAppBillingPurchase bought = null;

        // An empty user id ends with DidNotPurchase false and no message, so it is not reported as
        // a rejection.
        var empty = await purchase.TryPurchase("", c => bought = c);
        Assert.Equal((false, null), (empty.DidNotPurchase, empty.Message));
        Assert.Equal("UserIdNotExistsOrPurchased", (await purchase.TryPurchase("other-user", c => bought = c)).Message.Key);

        // Billing has no purchase queued, so the allowed user gets DidNotPurchase, and the billing
        // connection must be closed afterwards.
        Assert.True((await purchase.TryPurchase("allowed-user", c => bought = c)).DidNotPurchase);
        Assert.False(InAppBillingStandIn.IsConnected);

        InAppBillingStandIn.SetNextPurchase(new InAppBillingPurchase { Id = "p-1" });
        var done = await purchase.TryPurchase("allowed-user", c => bought = c);
        Assert.Equal(("p-1", false, null), (bought?.Id, done.DidNotPurchase, done.Message));

        // This callback would clear bought if it ran; bought still holding p-1 below shows that a
        // failed purchase never calls it.
        InAppBillingStandIn.SetNextError(PurchaseError.PaymentInvalid);
        var failed = await purchase.TryPurchase("allowed-user", c => bought = null);
        Assert.Equal(("PaymentInvalid", "Payment seems to be invalid, please try again."), (failed.Message.Key, failed.Message.DisplayName));
        Assert.Equal("p-1", bought.Id);
        Assert.False(InAppBillingStandIn.IsConnected);
    }

    /// <summary>
    /// Builds three base64url segments (padding removed, + as -, / as _): the header JSON, an empty
    /// payload and a dummy signature; only the header matters to these checks.
    /// </summary>
    static string Jws(object header) =>
        string.Join(".", new[] { header.ToJSONString(), "{}", "sig" }.Select(c => Convert.ToBase64String(Encoding.UTF8.GetBytes(c)).TrimEnd('=').Replace('+', '-').Replace('/', '_')));

    [Fact]
    public void NotificationsNeedAChainToTheBuiltInRoot()
    {
        var missing = Assert.Throws<CryptographicException>(() => SubscriptionPurchase.DecodeAppStoreServerNotifications(new { signedPayload = Jws(new { alg = "ES256" }) }.ToJSONString()));
        Assert.Equal("Missing certificate chain.", missing.Message);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The certificate is valid from a day before now to a day after, so the rejection comes
        // from the chain, not from expiry.
        var own = new CertificateRequest("CN=not the root", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var chain = Assert.Throws<CryptographicException>(() => SubscriptionPurchase.DecodeAppStoreServerNotificationsTyped(
            new { signedPayload = Jws(new { alg = "ES256", x5c = new[] { Convert.ToBase64String(own.RawData) } }) }.ToJSONString()));
        Assert.Equal("Certificate chain is not valid.", chain.Message);
    }
}
