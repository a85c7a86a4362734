using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// One handler per kind of media source; the host creates every implementation and routes
    /// requests by RuntimeType through RuntimeConfigHandlerHelper.
    /// </summary>
    public interface IRuntimeConfigHandler
    {
        string RuntimeType { get; }
        IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context);
        Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context);
        Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context);
        void InitDelegateMediaCategorizer();
        void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context);
    }

    /// <summary>
    /// The saved settings of a source, and what the host hands in.
    /// </summary>
    public class PairsRuntimeConfigHandlerContext
    {
        public Dictionary<string, string> Pairs { get; set; }
        public IServiceProvider Container { get; set; }
    }

    public class PlayListFolderRuntimeConfigHandlerContext : PairsRuntimeConfigHandlerContext
    {
    }

    public class DownloadRuntimeConfigHandlerContext : PairsRuntimeConfigHandlerContext
    {
        public DebridDownloadConfig Link { get; set; }
    }

    public class CreateStreamRuntimeConfigHandlerContext : PairsRuntimeConfigHandlerContext
    {
        public PlaylistEntry Entry { get; set; }
        public Uri Parsed { get; set; }
        public PlaylistFile TheFile { get; set; }

        public class PlaylistEntry
        {
            public string Uri { get; set; }
        }

        public class PlaylistFile
        {
            public string Key { get; set; }
            public ulong Size { get; set; }
            public string FileName { get; set; }
        }
    }

    /// <summary>
    /// What a download target is asked to fetch.
    /// </summary>
    public class DebridDownloadConfig
    {
        public string Link { get; set; }
        public bool KeepInstantOnly { get; set; }
        public bool FullSeason { get; set; }
        public int Season { get; set; }
        public int Episode { get; set; }
    }

    public class NativeHandlerConfig
    {
        public Action<string> AlertCallback { get; set; }
        public Func<ITranslatable, string> TranslatableCallback { get; set; }
    }

    public class NativeHandlerRuntimeConfigHandlerContext : NativeHandlerConfig
    {
        public Dictionary<string, Func<SetttingsGroupEventArgs, Task<NativeHandlerInvokeResult>>> NativeHandlers { get; set; } = new();
        public IServiceProvider Container { get; set; }
    }

    /// <summary>
    /// A busy indicator the host shows while a native handler runs.
    /// </summary>
    public interface IIndicator
    {
        void Start();
        void Stop();
    }

    public class SetttingsGroupEventArgs : EventArgs
    {
        /// <summary>
        /// The user's settings; a handler writes what is to be saved back into it.
        /// </summary>
        public Dictionary<string, string> RuntimeSettings { get; set; }
        public IIndicator Indicator { get; set; }
    }

    public class NativeHandlerInvokeResult
    {
    }

    public static class IRuntimeConfigHandlerExtension
    {
        public static string Translate(string key, NativeHandlerRuntimeConfigHandlerContext context)
        {
            return key.Translate(context);
        }

        public static string Translate(this IRuntimeConfigHandler handler, string key, NativeHandlerRuntimeConfigHandlerContext context)
        {
            return key.Translate(context);
        }
    }

    public interface IMediaItem
    {
        string MediaItemName { get; }
        bool IsFolder { get; }
    }

    public interface IMediaFolderItem : IMediaItem
    {
        string MediaFolderPath { get; }
    }

    public interface IMediaFileItem : IMediaItem
    {
        long MediaFileSize { get; }
    }

    /// <summary>
    /// A folder of a source as the media categorizer walks it.
    /// </summary>
    public interface IFolderFileAccesssor : IMediaFolderItem
    {
        Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync();
        Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync();
    }

    public class MoviesFinder
    {
        /// <summary>
        /// A file or folder picked for deletion.
        /// </summary>
        public class FSItem
        {
            public string Path { get; set; }
            public bool IsFolder { get; set; }
        }
    }

    public interface IHasDownloadLink
    {
        Task<string> GetDownloadLinkAsync();
    }
}
