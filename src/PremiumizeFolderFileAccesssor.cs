/*
 * Presents a Premiumize account as a browsable folder tree and as a download target. An instance
 * with an empty path is the root and yields two child nodes, "transfers" and "files". A transfers
 * node lists one child per transfer that has a folder, and a node holding a transfer or folder
 * entry lists that Premiumize folder's subfolders and files. Files become HTTP streams whose URL
 * callback returns their link. Children reuse the parent's client, and each public async method
 * first creates a client from the API key if none is set.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.ScorpioPlayer.Core.IMDb;
using Newtonsoft.Json.Linq;
using PremiumizeNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class PremiumizeFolderFileAccesssor : IFolderFileAccesssor, IMediaFolderItem, IMediaItem, IDebridDownload
    {
        /// <summary>
        /// Only the two-argument constructor sets this, so child nodes have no key and depend on
        /// the Client handed down by their parent.
        /// </summary>
        string _apikey;
        readonly string _rootPath;
        public string MediaFolderPath => _rootPath;
        public bool IsFolder => true;
        public string MediaItemName => _rootPath;

        public PremiumizeFolderFileAccesssor(string apikey, string path)
        {
            _apikey = apikey;
            _rootPath = path;
        }
        /// <summary>
        /// Used for child nodes, which receive Client in their object initializer; without it,
        /// EnsureClientAsync would build a client from a null key.
        /// </summary>
        public PremiumizeFolderFileAccesssor(string path)
        {
            _rootPath = path;
        }
        public ContentSource ContentSource => ContentSource.Custom;

        public object Source => _rootPath;
        public string Name => _rootPath;
        public Exception Error { get; set; }
        public bool CacheImageAllLoadCompleted { get; set; }
        /// <summary>
        /// Set either by EnsureClientAsync or by a parent's initializer, so one client instance is
        /// shared across the whole tree it creates.
        /// </summary>
        public PremiumizeNETClient Client { get; private set; }
        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            await EnsureClientAsync();
            // If no transfer has items, execution falls through to the folder lookup below.
            if (_rootPath == "transfers")
            {
                var transfers = await Client.Transfers.ListAsync();
                if (transfers.IsNotEmptyItems())
                {
                    // Every transfer with a file id gets a details request; AsParallel starts them
                    // across threads, and Task.WhenAll rethrows if any request fails.
                    var tasks = transfers.Where(c => c.FileId.IsNotEmptyItems()).ToArray().AsParallel().Select(c => Client.Items.DetailsAsync(c.FileId)).ToArray();
                    await Task.WhenAll(tasks);
                    // Reading Result here does not block because all tasks have finished; FileInfo
                    // keeps only the last path segment, so "a/b/movie.mkv" becomes "movie.mkv".
                    return [.. tasks.Where(c => c.Result != null).Select(c => c.Result).Select(c => new HttpNamedStream(c.Link, (ulong)c.Size, new FileInfo(c.Name).Name)
                                {
                                    UrlCallback = async () =>
                                    {
                                        return c.Link;
                                    
                                    }}
                            )];
                }

            }
            // The stream is built from c.Path, and the real link is fetched lazily through
            // DetailsAsync(c.Id), so each file costs a details request only when its URL is asked
            // for.
            if (_rootPath == "files")
            {
                var items = await Client.Items.ListAllAsync();
                if (items.IsNotEmptyItems())
                {
                    return [.. items.Select(c => new HttpNamedStream(c.Path, (ulong)c.Size, new FileInfo(c.Path).Name)
                    {
                        UrlCallback = async () =>
                        {
                            return (await Client.Items.DetailsAsync(c.Id)).Link;
                        }
                    })];
                }
            }

            // IfEmptyUse chains the candidates in this order: the transfer's FolderId, then the
            // entry's FolderId, then the entry's own Id. Root, "transfers" and "files" nodes have
            // neither property, so they get no folder id.
            var folderId = (Torrent?.FolderId).IfEmptyUse(ItemContent?.FolderId.IfEmptyUse(ItemContent?.Id));
            if (folderId != null && folderId.IsNotEmptyItems())
            {
                var folder = await Client.Folder.ListAsync(folderId);
                if (folder != null && folder.Content.IsNotEmptyItems())
                {
                    // Only entries typed "file" are streams here; "folder" entries are returned by
                    // GetMediaFolderItemsAsync. Each link is captured when the folder is listed.
                    return [.. folder.Content.Where(c => c.Type == "file").Select(c => new HttpNamedStream(c.Link, (ulong)c.Size, new FileInfo(c.Name).Name)
                    {
                        UrlCallback = async () =>
                        {
                            return c.Link;
                        }
                    }
                    )];
                }
            }


            // Null, not an empty list, means nothing matched, for example the root node or an
            // empty folder.
            return null;
        }
        /// <summary>
        /// Set only through a parent's object initializer, from a folder listing entry.
        /// </summary>
        ItemContent ItemContent { get; set; }
        Transfer Torrent { get; set; }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            await EnsureClientAsync();
            // Both fixed children get this node's client, so they need no API key of their own.
            if (_rootPath.IsEmptyItems())
            {
                return [new PremiumizeFolderFileAccesssor("transfers") { Client = Client }, new PremiumizeFolderFileAccesssor("files") { Client = Client }];
            }
            if (_rootPath == "transfers")
            {
                var transfers = await Client.Transfers.ListAsync();
                if (transfers.IsNotEmptyItems())
                {
                    // Transfers without a folder are skipped; the transfer name becomes the
                    // child's path and therefore its displayed name.
                    return [.. transfers.Where(c => c.FolderId.IsNotEmptyItems()).Select(c => new PremiumizeFolderFileAccesssor(c.Name) { Torrent = c, Client = Client })];
                }

            }

            var folderId = (Torrent?.FolderId).IfEmptyUse(ItemContent?.FolderId.IfEmptyUse(ItemContent?.Id));
            if (folderId != null && folderId.IsNotEmptyItems())
            {
                var folder = await Client.Folder.ListAsync(folderId);
                if (folder != null && folder.Content.IsNotEmptyItems())
                {
                    // Each subfolder entry becomes a node that lists its own folder when asked, so
                    // browsing can go as deep as the account's tree.
                    return [.. folder.Content.Where(c => c.Type == "folder").Select(c => new PremiumizeFolderFileAccesssor(c.Name) { ItemContent = c, Client = Client })];
                }
            }


            return null;
        }

        /// <summary>
        /// Returns a DebridInstantDownloadResponse JSON when a direct file link is found, the
        /// created transfer's JSON otherwise, and null when the link is empty or no transfer could
        /// be created.
        /// </summary>
        public async Task<string> DownloadAsync(DebridDownloadConfig config)
        {
            var link = config.Link;
            await EnsureClientAsync();
            if (link.IsNotEmptyItems())
            {
                TransferCreateResponse added = null;
              
                // Three attempts run in order, each only while no transfer exists yet: the link as
                // a magnet, a magnet reached by redirect, and the downloaded bytes as a torrent
                // file.
                if (MagnetLinkDetector.IsMagnetLink(link))
                {
                    added = await Client.Transfers.CreateAsync(link);
                }
                if (added == null)
                {
                    var redirect = await MagnetLinkDetector.IsRedirectMagnetLink(link);
                    if (redirect.IsNotEmptyItems())
                    {
                        added = await Client.Transfers.CreateAsync(redirect);
                    }
                }

                if (added == null)
                {
                    var torrentBytes = await MagnetLinkDetector.DownloadBytesAsyncLocal(link);
                    if (torrentBytes.IsNotEmptyItems() && MagnetLinkDetector.IsTorrentFile(torrentBytes))
                    {
                        added = await Client.Transfers.CreateAsync(torrentBytes);
                    }
                }

                if (added != null)
                {
                    // Any exception from the direct-link lookup is swallowed, and control falls
                    // through to returning the transfer.
                    try
                    {
                        // Queried with the original link, not with the redirect target or the
                        // torrent bytes.
                        var directDL = await Client.Transfers.DirectDLAsync(link);
                        if (directDL != null && directDL.Content.IsNotEmptyItems())
                        {
                            // In full-season mode with a positive episode, a file counts only if
                            // its parsed first item is true and its season and episode equal the
                            // config's. If no file matches, control goes on to the transfer
                            // response below.
                            if (config.FullSeason && config.Episode > 0)
                            {
                                foreach (var c in directDL.Content)
                                {
                                    string fileName = c?.Path;
                                    if (fileName.IsNotEmptyItems())
                                    {
                                        fileName = new FileInfo(fileName).Name;
                                    }
                                    var parsed = Helper.ParseSeasonEpisode(fileName);
                                    if (parsed.Item1 && parsed.Item2 == config.Season && parsed.Item3 == config.Episode)
                                    {
                                        var directLink = c?.Link;
                                        if (directLink.IsNotEmptyItems())
                                        {
                                            return new DebridInstantDownloadResponse()
                                            {
                                                InstantURL = directLink,
                                                InstantName = fileName,
                                                InstantSize = c.Size,
                                                Payload = added.ToJSONString().FromJSONObject<JObject>(),
                                            }.ToJSONString();
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // Outside that mode the largest file wins; with a 700 MB episode
                                // and a 50 MB sample, the episode is chosen.
                                var largest = directDL.Content.OrderByDescending(c => c.Size).FirstOrDefault();
                                var directLink = largest?.Link;
                                var fileName = largest?.Path;
                                if (fileName.IsNotEmptyItems())
                                {
                                    fileName = new FileInfo(fileName).Name;
                                }
                                if (directLink.IsNotEmptyItems())
                                {
                                    return new DebridInstantDownloadResponse()
                                    {
                                        InstantURL = directLink,
                                        InstantName = fileName,
                                        InstantSize = largest.Size,
                                        Payload = added.ToJSONString().FromJSONObject<JObject>(),
                                    }.ToJSONString();
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {

                    }
                    // Reached only when no direct link was returned; the transfer is then deleted,
                    // but its JSON is still returned.
                    if (config.KeepInstantOnly)
                    {
                        await Client.Transfers.DeleteAsync(added.Id);
                    }
                    return added.ToJSONString(true, true);
                }


            }
            return null;
        }
        /// <summary>
        /// Contains no await and completes synchronously; ??= keeps any client that is already set,
        /// including one shared from a parent.
        /// </summary>
        async Task EnsureClientAsync()
        {
            Client ??= new PremiumizeNETClient(_apikey);
        }
    }
}
