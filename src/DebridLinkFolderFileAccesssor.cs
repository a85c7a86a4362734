/*
 * Exposes a Debrid-Link account as a browsable media folder tree and as a download target. A node
 * built from an empty path lists two child nodes, "downloader" and "seedbox", which share its
 * client, and the "downloader" node lists each download as a further child. DownloadAsync submits
 * a link through the downloader and falls back to uploading fetched torrent bytes to the seedbox,
 * returning the outcome as JSON. Every public async method first calls EnsureClientAsync so that
 * Client exists before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using DebridLinkFrNET;
using DebridLinkFrNET.Models;
namespace dalnefen.Toolkit14
{
    public class  DebridLinkFolderFileAccesssor : IFolderFileAccesssor, IMediaFolderItem, IMediaItem, IDebridDownload
    {
        private string _apikey;
        public ContentSource ContentSource => ContentSource.Debird;
        public object Source => _rootPath;
        public string Name => _rootPath;

        public bool CacheImageAllLoadCompleted { get; set; }

        private readonly string _rootPath;
        public DebridLinkFrNETClient Client { get; private set; }
        public DebridLinkAdded Torrent { get; private set; }
        /// <summary>
        /// The key is only stored here; the client itself is built later by EnsureClientAsync.
        /// </summary>
        public DebridLinkFolderFileAccesssor(string apikey, string path)
        {
            _apikey = apikey;
            _rootPath = path;
        }
        /// <summary>
        /// Used for child nodes: with no key, callers must set Client, as GetMediaFolderItemsAsync
        /// does, or EnsureClientAsync will build a client from a null key.
        /// </summary>
        public DebridLinkFolderFileAccesssor(string path)
        {
            _rootPath = path;
        }
        public string MediaFolderPath => _rootPath;

        public bool IsFolder => true;

        public string MediaItemName => _rootPath;

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            await EnsureClientAsync();
            // Returns an empty list only when a seedbox torrent is attached and its Status is 0;
            // every other case, including nodes holding only Files, yields null.
            if (Torrent?.Torrent is Torrent torrent)
            {
                if (torrent.Status == 0)
                {
                    var items = new List<HttpNamedStream>();
                    return items;
                }
            }
            return null;
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            await EnsureClientAsync();
            if (_rootPath.IsEmptyItems())
            {
                // Children reuse this client because their constructor stores no key.
                return new DebridLinkFolderFileAccesssor[] {new DebridLinkFolderFileAccesssor("downloader") { Client = Client},
                    new DebridLinkFolderFileAccesssor("seedbox") { Client = Client} };
            }
            else if (_rootPath == "downloader")
            {
                var download = await Client.Downloader.ListAsync();
                if (download.IsNotEmptyItems())
                {
                    // Each child gets the full download list, not just its own entry; with three
                    // downloads, all three children hold all three files.
                    return download.Select(c => new DebridLinkFolderFileAccesssor(c.Name) { Torrent = new DebridLinkAdded { Files = download }, Client = Client}).ToArray();
                }
            }
         
            // Any other path, including "seedbox", or an empty download list yields null.
            return null;
        }
        public async Task<string> DownloadAsync(DebridDownloadConfig config)
        {
            var link = config.Link;
            await EnsureClientAsync();
            if (link.IsNotEmptyItems())
            {
                DebridLinkAdded added = null;

                if (MagnetLinkDetector.IsMagnetLink(link))
                {
                    var result = await Client.Downloader.AddAsync(link);
                    if (result.IsNotEmptyItems())
                    {
                        added = new DebridLinkAdded { Files = result };
                    }
                }

                // Runs for any link not yet added, so a magnet whose first AddAsync returned
                // nothing is submitted once more.
                if (added == null)
                {
                    var result = await Client.Downloader.AddAsync(link);
                    if (result.IsNotEmptyItems())
                    {
                        added = new DebridLinkAdded { Files = result };
                    }
                }

                if (added == null)
                {
                    // As the last fallback, the link's bytes are fetched and uploaded to the
                    // seedbox only if they look like a torrent file.
                    var by = await MagnetLinkDetector.DownloadBytesAsyncLocal(link);
                    if (by.IsNotEmptyItems() && MagnetLinkDetector.IsTorrentFile(by))
                    {
                        var result = await Client.Seedbox.AddTorrentByFileAsync(by);
                        if (result != null)
                        {
                            added = new DebridLinkAdded { Torrent = result };
                        }
                    }
                }

                if (added != null)
                {
                    // Either Files or Torrent is set, depending on which step succeeded.
                    return added.ToJSONString(true, true);
                }
            }
            return null;
        }
        /// <summary>
        /// Creates the client once and then keeps it; nothing is awaited, so the task completes
        /// synchronously.
        /// </summary>
        async Task EnsureClientAsync()
        {
            Client = Client ?? new DebridLinkFrNETClient(_apikey);
        }
        public class DebridLinkAdded
        {
            public List<HostedFile> Files { get; set; }
            public Torrent Torrent { get; set; }
        }
    }
}
