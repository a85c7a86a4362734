using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace dalnefen.ScorpioPlayer.Core
{
    /// <summary>
    /// The app's telemetry: events, traces, errors, page views and metrics.
    /// </summary>
    public interface ICustomEvent
    {
        IDisposable StartOp(string name);
        void UpdateUser(string userId, int profileId);
        void TrackEvent(CustomEventNames name, Dictionary<string, string> payload = null);
        void TrackEvent(string name, Dictionary<string, string> payload = null);
        void TrackTrace(string name);
        void TrackTrace(string name, Dictionary<string, string> payload);
        void TrackError(Exception error);
        void TrackError(Exception error, Dictionary<string, string> payload);
        void TrackView(CustomPageViewNames name, Dictionary<string, string> payload = null);
        void TrackMetrics(string name, double sum, int count, Dictionary<string, string> payload);
        void TrackMetrics(string name, byte[] bytes, double? min, double? max, Dictionary<string, string> payload);
        Task<bool> Enqueue(string name, string val);
    }

    /// <summary>
    /// The signed-in user and the session, as the app keeps them.
    /// </summary>
    public interface IAppSettings
    {
        string UserID { get; }
        int ProfileID { get; }
        string DeviceCode { get; }
        string SessionId { get; }
        /// <summary>Stored once, then reused as the telemetry user id.</summary>
        string UserIDTracker { get; set; }
    }

    public interface IDeviceInfoProvider
    {
        object DeviceFamily { get; }
        string Model { get; }
        string Manufacturer { get; }
        string Name { get; }
        string Language { get; }
        object Platform { get; }
        object Idiom { get; }
        object DeviceType { get; }
        string PackageName { get; }
        bool Sideload { get; }
        Version Version { get; }
        string VersionString { get; }
        Dictionary<string, string> RuntimeFlags { get; }
    }

    public enum CustomEventNames
    {
        AppLaunched, HotkeyPressed, SearchIMDbIDEmpty, TransportControl,
    }

    public enum CustomPageViewNames
    {
        SettingsPage,
    }

    /// <summary>
    /// A message for the app's queue.
    /// </summary>
    public class UserProfileItem
    {
        public string Payload { get; set; }
    }

    public static class Zip
    {
        /// <summary>
        /// The text's UTF-8 bytes, gzip-compressed.
        /// </summary>
        public static byte[] Compress(string text)
        {
            // The MemoryStream stays outside the using, because ToArray must run after the gzip
            // stream is disposed and has written its trailer; ToArray still works once the stream
            // is closed.
            var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                // Null text is written as "", which gives a valid gzip stream with no content.
                gzip.Write(Encoding.UTF8.GetBytes(text ?? ""));
            }
            // The bytes are read only here, after the gzip stream is disposed; reading them inside
            // the using could miss the trailer.
            return output.ToArray();
        }
    }
}
