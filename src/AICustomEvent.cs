/*
 * Sends app telemetry (events, traces, exceptions, page views and metrics) through an Application
 * Insights TelemetryClient that the constructor configures and keeps in a static field shared by
 * every instance. The constructor builds the configuration, optionally adds dependency tracking
 * and live metrics, then fills the client context with user, session and device values from the
 * injected settings and device provider. Each Track method refreshes user properties through
 * EnsureUser and adds device fields to its payload with TrySetDeviceInfo before handing the item
 * to the client. The byte-array metric overload instead compresses the metric and posts it to an
 * HTTP queue through Enqueue. Exceptions inside the public methods are caught and discarded.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Metrics.Extensibility;
using Microsoft.ApplicationInsights.DependencyCollector;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector.QuickPulse;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class AICustomEvent : ICustomEvent
    {
        /// <summary>
        /// Static, so each constructor call replaces the client used by all instances. Calls made
        /// before any constructor has assigned it dereference null, and their catch blocks drop
        /// them.
        /// </summary>
        static TelemetryClient _client;
        static string _appVersion;
        /// <summary>
        /// Event names that TrackEvent drops before any other work.
        /// </summary>
        static string[] _ignoreEvent = new[] { "HotkeyPressed", "SearchIMDbIDEmpty", "TransportControl" };
        /// <summary>
        /// Values of the "CommaneName" payload key that make TrackEvent drop the event. The key
        /// spelling must match what callers send.
        /// </summary>
        static string[] _ignoreEventHasValue = new[] { "OpenContextMenuCommand", "ToggleFullScreenModeCommand" };
        /// <summary>
        /// One HttpClient shared by all instances for the posts made in Enqueue.
        /// </summary>
        private static readonly HttpClient queueClient = new HttpClient();

        string _userId;
        int _profileId;

        readonly IAppSettings appSettings;
        readonly IDeviceInfoProvider deviceInfoProvider;
        readonly IAIKeyProvider keyProvider;

        public AICustomEvent(IAppSettings appSettings, IDeviceInfoProvider deviceInfoProvider, IAIKeyProvider keyProvider)
        {
            this.appSettings = appSettings;
            this.deviceInfoProvider = deviceInfoProvider;
            this.keyProvider = keyProvider;
            // Any exception before the client is created leaves _client unchanged. Each later
            // context assignment has its own TryRun, so one failing provider property does not
            // stop the others from being set.
            try
            {
                _appVersion = this.getCurrentVersion();
                var config = TelemetryConfiguration.CreateDefault();
                config.TelemetryInitializers.Add(new HttpDependenciesParsingTelemetryInitializer());

                if (this.keyProvider.TrackDependency)
                {
                    InitializeDependencyTracking(config);
                }

                config.ConnectionString = this.keyProvider.ConnectionString;
                QuickPulseTelemetryProcessor quickPulseProcessor = null;
                // The factory lambda stores the processor it creates in the local variable during
                // Build. That is why the variable is non-null by the time it is registered with
                // the live-metrics module below.
                config.DefaultTelemetrySink.TelemetryProcessorChainBuilder
                .Use((next) => (quickPulseProcessor = new QuickPulseTelemetryProcessor(next)))
                .Build();

                // The live-metrics module is created only when an authentication key is supplied.
                // Without one the processor stays in the chain but is never registered with a
                // module.
                if (this.keyProvider.AuthenticationApiKey.IsNotEmptyItems())
                {
                    var quickPulse = new QuickPulseTelemetryModule
                    {
                        AuthenticationApiKey = this.keyProvider.AuthenticationApiKey
                    };

                    quickPulse.Initialize(config);
                    quickPulse.RegisterTelemetryProcessor(quickPulseProcessor);

                }

                _client = new TelemetryClient(config);

                if (this.appSettings.UserID.IsNotEmptyItems())
                {
                    TryRun(() => _client.Context.User.AuthenticatedUserId = this.appSettings.UserID);
                }

                TryRun(() =>
                {
                    // Assigns a tracker ID only once. The device code is used if there is one,
                    // otherwise a new GUID. The value is written back to settings, so later
                    // constructions read it instead of generating another.
                    if (this.appSettings.UserIDTracker.IsEmptyItems())
                    {
                        if (this.appSettings.DeviceCode.IsNotEmptyItems())
                        {
                            this.appSettings.UserIDTracker = this.appSettings.DeviceCode;
                        }
                        else
                        {
                            this.appSettings.UserIDTracker = Guid.NewGuid().ToString();
                        }
                    }

                    TryRun(() => _client.Context.User.Id = this.appSettings.UserIDTracker);
                });

                TryRun(() => _client.Context.Session.Id = this.appSettings.SessionId);
                TryRun(() => _client.Context.Device.Type = this.deviceInfoProvider.DeviceFamily.ToString());
                TryRun(() => _client.Context.Device.Model = this.deviceInfoProvider.Model);
                TryRun(() => _client.Context.Device.OemName = this.deviceInfoProvider.Manufacturer);
                TryRun(() => _client.Context.GlobalProperties.Add("Language", this.deviceInfoProvider.Language));
                TryRun(() => _client.Context.GlobalProperties.Add("Platfom", this.deviceInfoProvider.Platform.ToString()));
                TryRun(() => _client.Context.GlobalProperties.Add("AppVersion", _appVersion));
                TryRun(() => _client.Context.GlobalProperties.Add("Architecture", RuntimeInformation.ProcessArchitecture.ToString()));
                TryRun(() => _client.Context.GlobalProperties.Add("SessionId", this.appSettings.SessionId));
                TryRun(() => _client.Context.GlobalProperties.Add("AppPackage", this.deviceInfoProvider.PackageName));
                TryRun(() => _client.Context.GlobalProperties.Add("Sideload", this.deviceInfoProvider.Sideload.ToString()));

            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Starts a RequestTelemetry operation; disposing the returned holder ends it and sends the
        /// request. Returns null if the client is missing or throws, which a using statement
        /// tolerates.
        /// </summary>
        public IDisposable StartOp(string name)
        {
            try
            {
                return _client.StartOperation<RequestTelemetry>(name);
            }
            catch (Exception ex)
            {


            }
            return null;
        }

        private string getCurrentVersion()
        {
            try
            {
                var ver = deviceInfoProvider.Version;
                return string.Format("{0}.{1}.{2}.{3}", ver.Major, ver.Minor, ver.Build, ver.Revision);
            }
            catch (Exception ex)
            {


            }
            return "0.0.0.0";
        }

        /// <summary>
        /// Adds dependency tracking to the given configuration. Requests to the listed domains get
        /// no correlation headers, and activities from the two listed diagnostic sources are
        /// collected. The constructor does not keep the returned module.
        /// </summary>
        static DependencyTrackingTelemetryModule InitializeDependencyTracking(TelemetryConfiguration configuration)
        {
            var module = new DependencyTrackingTelemetryModule();

            // prevent Correlation Id to be sent to certain endpoints. You may add other domains as needed.
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("core.windows.net");
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("core.chinacloudapi.cn");
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("core.cloudapi.de");
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("core.usgovcloudapi.net");
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("localhost");
            module.ExcludeComponentCorrelationHttpHeadersOnDomains.Add("127.0.0.1");

            module.IncludeDiagnosticSourceActivities.Add("Microsoft.Azure.ServiceBus");
            module.IncludeDiagnosticSourceActivities.Add("Microsoft.Azure.EventHubs");


            // initialize the module
            module.Initialize(configuration);

            return module;
        }

        /// <summary>
        /// Runs the action, skipping null and discarding any exception. It is used for best-effort
        /// steps that must not abort their caller.
        /// </summary>
        public static void TryRun(Action action)
        {
            try
            {
                if (action != null)
                {
                    action();
                }
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// These values do not reach telemetry: EnsureUser overwrites both fields from appSettings
        /// on the next tracking call.
        /// </summary>
        public void UpdateUser(string userId, int profileId)
        {
            _userId = userId;
            _profileId = profileId;
        }

        /// <summary>
        /// Re-reads user and profile from settings on every tracked item, so changes in settings
        /// appear on the next one. Indexer assignment replaces earlier global property values
        /// instead of throwing on duplicates. Runtime flags are stored with a prefix: flag "Beta"
        /// becomes key "RuntimeFlags_Beta". A flag that later disappears from the provider keeps
        /// its old property.
        /// </summary>
        void EnsureUser()
        {
            try
            {

                var appSettings = this.appSettings;

                _userId = appSettings.UserID;

                _profileId = appSettings.ProfileID;

                TryRun(() => _client.Context.User.AuthenticatedUserId = _userId);
                TryRun(() => _client.Context.GlobalProperties["UserId"] = _userId);
                TryRun(() => _client.Context.GlobalProperties["ProfileId"] = _profileId.ToString());
                TryRun(() => _client.Context.GlobalProperties["DeviceCode"] = appSettings.DeviceCode);

                TryRun(() =>
                {
                    if (deviceInfoProvider.RuntimeFlags.IsNotEmptyItems())
                    {
                        foreach (var item in deviceInfoProvider.RuntimeFlags)
                        {
                            _client.Context.GlobalProperties["RuntimeFlags_" + item.Key] = item.Value;
                        }
                    }
                });
            }
            catch (Exception ex)
            {

            }
        }

        public void TrackEvent(CustomEventNames name, Dictionary<string, string> payload = null)
        {
            try
            {
                this.TrackEvent(name.ToString(), payload);
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Filters run before EnsureUser, so ignored events never touch the client. A null payload
        /// is replaced by an empty dictionary. A non-null payload is the caller's own dictionary
        /// and gets device fields added to it.
        /// </summary>
        public void TrackEvent(string name, Dictionary<string, string> payload = null)
        {
            try
            {
                if (_ignoreEvent.Contains(name))
                {
                    return;
                }

                // For example, {"CommaneName":"OpenContextMenuCommand"} is dropped, while a
                // payload without that key passes this check.
                if (payload != null && payload.ContainsKey("CommaneName"))
                {
                    if (_ignoreEventHasValue.Contains(payload["CommaneName"]))
                    {
                        return;
                    }
                }

                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }

                this.TrySetDeviceInfo(payload);

                _client.TrackEvent(name.ToString(), payload);
            }
            catch (Exception ex)
            {


            }
        }

        public void TrackTrace(string name)
        {
            try
            {
                this.TrackTrace(name, null);
            }
            catch (Exception ex)
            {


            }
        }

        public void TrackTrace(string name, Dictionary<string, string> payload)
        {
            try
            {
                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }

                this.TrySetDeviceInfo(payload);

                _client.TrackTrace(name.ToString(), payload);
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Reports the exception with no extra properties.
        /// </summary>
        public void TrackError(Exception error)
        {
            TrackError(error, null);
        }

        public void TrackError(Exception error, Dictionary<string, string> payload)
        {
            try
            {
                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }

                this.TrySetDeviceInfo(payload);

                // Payload entries are copied onto the ExceptionTelemetry because TrackException
                // here takes only the telemetry object, not a separate property map.
                var exInfo = new ExceptionTelemetry();
                exInfo.Exception = error;
                foreach (var item in payload)
                {
                    exInfo.Properties.Add(item.Key, item.Value);
                }
                _client.TrackException(exInfo);
            }
            catch (Exception ex)
            {


            }

        }

        /// <summary>
        /// Writes device fields into the given dictionary by indexer, overwriting caller keys with
        /// the same names. Each reader runs in its own try, so one failing provider property only
        /// skips its own key. Values that fail IsNotEmptyItems are not written.
        /// </summary>
        void TrySetDeviceInfo(IDictionary<string, string> dic)
        {
            TrySetDeviceInfoDic("DeviceInfoModel", () => this.deviceInfoProvider.Model);
            TrySetDeviceInfoDic("DeviceInfoManufacturer", () => this.deviceInfoProvider.Manufacturer);
            TrySetDeviceInfoDic("DeviceInfoName", () => this.deviceInfoProvider.Name);
            TrySetDeviceInfoDic("DeviceInfoVersionString", () => this.deviceInfoProvider.VersionString);
            TrySetDeviceInfoDic("DeviceInfoPlatform", () => this.deviceInfoProvider.Platform.ToString());
            TrySetDeviceInfoDic("DeviceInfoIdiom", () => this.deviceInfoProvider.Idiom.ToString());
            TrySetDeviceInfoDic("DeviceInfoDeviceType", () => this.deviceInfoProvider.DeviceType.ToString());

            void TrySetDeviceInfoDic(string key, Func<string> reader)
            {
                try
                {
                    var value = reader?.Invoke();
                    if (value.IsNotEmptyItems())
                    {
                        dic[key] = value;
                    }
                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// The page view is named by the enum value's ToString. Payload and device fields become
        /// its properties.
        /// </summary>
        public void TrackView(CustomPageViewNames name, Dictionary<string, string> payload = null)
        {
            try
            {
                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }
                this.TrySetDeviceInfo(payload);

                var info = new PageViewTelemetry();
                info.Name = name.ToString();

                foreach (var item in payload)
                {
                    info.Properties.Add(item.Key, item.Value);
                }

                _client.TrackPageView(info);
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Sends sum and count as given, with no individual samples. Payload and device fields are
        /// added first. The client's global properties are then assigned over them, so a payload
        /// "UserId" is replaced by the global "UserId".
        /// </summary>
        public void TrackMetrics(string name, double sum, int count, Dictionary<string, string> payload)
        {
            try
            {
                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }

                this.TrySetDeviceInfo(payload);

                var info = new MetricTelemetry();
                info.Name = name;
                info.Count = count;
                info.Sum = sum;

                foreach (var item in payload)
                {
                    info.Properties.Add(item.Key, item.Value);
                }

                if (_client?.Context?.GlobalProperties != null)
                {
                    foreach (var item in _client.Context.GlobalProperties)
                    {
                        TryRun(() => info.Properties[item.Key] = item.Value);
                    }
                }

                _client.TrackMetric(info);
            }
            catch (Exception ex)
            {


            }
        }

        /// <summary>
        /// Encodes a byte array as a metric. Sum is the number of nonzero bytes and Count is the
        /// array length. For {0,3,0,1} that gives Sum 2, Count 4, Bits "0101", Bytes "0,3,0,1" and
        /// Ticks "2". This overload does not go through the client. The metric is serialized to
        /// JSON, compressed with Zip.Compress, Base64-encoded into a UserProfileItem and posted to
        /// the "metrics" queue.
        /// </summary>
        public void TrackMetrics(string name, byte[] bytes, double? min, double? max, Dictionary<string, string> payload)
        {
            try
            {
                EnsureUser();
                if (payload == null)
                {
                    payload = new Dictionary<string, string>();
                }

                this.TrySetDeviceInfo(payload);

                var info = new MetricTelemetry();
                info.Name = name;
                var count = bytes != null ? bytes.Count(c => c != 0) : 0;
                info.Sum = count;
                info.Count = bytes != null ? bytes.Length : 0;
                if (min.HasValue)
                {
                    info.Min = min.Value;
                }
                if (max.HasValue)
                {
                    info.Max = max.Value;
                }

                foreach (var item in payload)
                {
                    info.Properties.Add(item.Key, item.Value);
                }
                info.Properties.Add("Bits", string.Join("", bytes.Select(c => c != 0 ? 1 : 0)));
                info.Properties.Add("Bytes", string.Join(",", bytes));
                info.Properties.Add("Ticks", count.ToString());

                if (_client?.Context?.GlobalProperties != null)
                {
                    foreach (var item in _client.Context.GlobalProperties)
                    {
                        TryRun(() => info.Properties[item.Key] = item.Value);
                    }
                }

                var profileItem = new UserProfileItem();

                profileItem.Payload = System.Convert.ToBase64String(Zip.Compress(info.ToJSONString()));
                // Enqueue is not awaited, so the post runs in the background and its success
                // result is ignored here.
                this.Enqueue("metrics", profileItem.ToJSONString());

            }
            catch (Exception ex)
            {


            }
        }


        /// <summary>
        /// Posts the string as a UTF-8 body, with the queue name in the query string. The endpoint
        /// comes from an environment variable when it is set, otherwise from the built-in default.
        /// Returns true only for a success status code; on an exception it reports through
        /// TrackError and returns false.
        /// </summary>
        public async Task<bool> Enqueue(string name, string val)
        {
            try
            {
                var url = $"{Environment.GetEnvironmentVariable("TOOLKIT14_QUEUE") ?? "https://queue.example/api/AAA/SendMessageQueue"}?queue={name}&password=QUEUE_PASSWORD_PLACEHOLDER";
                var response = await queueClient.PostAsync(url, new StringContent(val, Encoding.UTF8));
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                this.TrackError(ex);
            }
            return false;
        }

    }
}
