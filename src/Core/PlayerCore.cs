using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.ScorpioPlayer.Core
{
    /// <summary>
    /// Where a folder or stream comes from.
    /// </summary>
    public enum ContentSource
    {
        Custom, Local, UserNative, Web, DynamicSource, SFTP, Sftp, WEBDAV, SMB, SMB1, NFS, EMBY, JELLYFIN,
        SPFS, SPMS, Scorpio, ONEDRIVE, Debrid, REALDEBRID, ALLDEBRID, PREMIUMIZE,
    }

    /// <summary>
    /// A browsable folder of the player's playlist tree.
    /// </summary>
    public interface IPlayListFolder
    {
        ContentSource ContentSource { get; }
        object Source { get; }
        string Name { get; }
        bool CacheImageAllLoadCompleted { get; set; }
        Task<INamedRandomAccessStream> GetFileAsync(string name);
        Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync();
        Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync();
    }

    /// <summary>
    /// A named file the player can open for reading.
    /// </summary>
    public interface INamedRandomAccessStream
    {
        string Name { get; }
        string DisplayName { get; }
        string FileType { get; }
        string ContentType { get; }
        ulong? Size { get; set; }
        object Source { get; }
        bool IsAvailable { get; }
        ContentSource ContentSource { get; }
        object Parent { get; set; }
        Task<IRandomAccessStreamOrNetStream> OpenReadAsync();
    }

    /// <summary>
    /// The opened content of an INamedRandomAccessStream; the caller owns and disposes Stream.
    /// </summary>
    public class IRandomAccessStreamOrNetStream
    {
        public Stream Stream { get; set; }
    }

    public interface ITranslatable
    {
        string Key { get; set; }
        string DisplayName { get; set; }
    }

    public static class UniformExtension
    {
        /// <summary>
        /// The text serves as both the lookup key and the fallback display name.
        /// </summary>
        public static ITranslatable ToTranslatable(this string key)
        {
            return new ScorpioPlayerNativeHandler.SetttingsGroup.Translatable { Key = key, DisplayName = key };
        }
    }

    /// <summary>
    /// Factories that build a folder accessor from a source's saved settings, by runtime type.
    /// </summary>
    public static class DelegateMediaCategorizer
    {
        public static Dictionary<string, Func<Dictionary<string, string>, Task<Toolkit14.IFolderFileAccesssor>>> IFolderFileAccesssors { get; } = new();
    }

    public static class MediaCategorizedHelper
    {
        /// <summary>
        /// The value saved under key, or null when the settings or the key are missing.
        /// </summary>
        public static string GetStringValueByKey(this Dictionary<string, string> pairs, string key)
        {
            return pairs != null && key != null && pairs.TryGetValue(key, out var value) ? value : null;
        }
    }

    public static class Extension
    {
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The body of a GET on the URL, or null when the request fails or answers an error status.
        /// </summary>
        public static async Task<string> GetUrlStringAsync(this string url)
        {
            try
            {
                using var response = await client.GetAsync(url).ConfigureAwait(false);
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class SystemExtension
    {
        static readonly Dictionary<string, string> contentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".mp4"] = "video/mp4", [".mkv"] = "video/x-matroska", [".avi"] = "video/x-msvideo", [".mov"] = "video/quicktime",
            [".wmv"] = "video/x-ms-wmv", [".ts"] = "video/mp2t", [".m4v"] = "video/x-m4v", [".webm"] = "video/webm",
            [".mp3"] = "audio/mpeg", [".m4a"] = "audio/mp4", [".flac"] = "audio/flac", [".wav"] = "audio/wav",
            [".txt"] = "text/plain", [".jpg"] = "image/jpeg", [".png"] = "image/png", [".m3u"] = "audio/x-mpegurl",
        };

        /// <summary>
        /// MIME type for a file extension such as ".mkv"; unknown ones give application/octet-stream.
        /// </summary>
        public static string GetContentType(this string extension)
        {
            return extension != null && contentTypes.TryGetValue(extension, out var type) ? type : "application/octet-stream";
        }

        /// <summary>
        /// A path with forward slashes and none at either end: "\\Movies\\a.mkv" gives "Movies/a.mkv".
        /// </summary>
        public static string CleanPath(this string path)
        {
            return path?.Replace('\\', '/').Trim('/');
        }

        public static bool IsVideoType(this string fileName)
        {
            return GetContentType(Path.GetExtension(fileName ?? "")).StartsWith("video/");
        }
    }
}

namespace dalnefen.ScorpioPlayerNativeHandler
{
    public class SetttingsGroup
    {
        public class Translatable : ScorpioPlayer.Core.ITranslatable
        {
            public string Key { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
