/*
 * Presents a Real-Debrid account as a browsable folder tree of streamable files, and adds links to
 * that account as torrents. An accessor with an empty root path lists two children, "downloads"
 * and "torrents". The "torrents" accessor lists one child per torrent, each carrying its Torrent
 * object. File listings come either from the download history or from unrestricting a finished
 * torrent's links. Each public async method first calls EnsureClientAsync, which lazily builds one
 * RdNetClient; child accessors receive the parent's client instead of authenticating again.
 * DownloadAsync tries magnet, redirect and torrent-file routes in turn, selects files, and returns
 * a JSON response, a file path or null.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit;
using Newtonsoft.Json.Linq;
using RDNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class REALDEBRIDFolderFileAccesssor : IFolderFileAccesssor, IDebridDownload
    {
        /// <summary>
        /// OAuth credentials, read only by EnsureClientAsync when no API key is set; they stay null
        /// for accessors built from an API key or an existing client.
        /// </summary>
        string client_id = null;
        string client_secret = null;
        string access_token = null;
        string refresh_token = null;

        /// <summary>
        /// When non-empty, this key takes precedence over the OAuth fields in EnsureClientAsync.
        /// </summary>
        string _apikey = null;

        /// <summary>
        /// The root path doubles as the folder identity. Empty means the account root, and
        /// "downloads" and "torrents" are the two fixed folders. Any other value is a torrent's
        /// file name, assigned by GetMediaFolderItemsAsync.
        /// </summary>
        readonly string _rootPath;

        public string MediaFolderPath
        {
            get
            {
                return _rootPath;
            }
        }

        public bool IsFolder
        {
            get
            {
                return true;
            }
        }

        public string MediaItemName
        {
            get
            {
                return _rootPath;
            }
        }

        public REALDEBRIDFolderFileAccesssor(string client_id, string client_secret, string access_token, string refresh_token, string path)
        {
            this.client_id = client_id;
            this.client_secret = client_secret;
            this.access_token = access_token;
            this.refresh_token = refresh_token;
            this._rootPath = path;
        }

        public REALDEBRIDFolderFileAccesssor(string apikey, string path)
        {
            this._apikey = apikey;
            this._rootPath = path;
        }

        /// <summary>
        /// Used for child folders so they share the parent's client; EnsureClientAsync then finds
        /// Client set and does nothing.
        /// </summary>
        public REALDEBRIDFolderFileAccesssor(RdNetClient client, string path)
        {
            this.Client = client;
            this._rootPath = path;
        }

        public ContentSource ContentSource
        {
            get
            {
                return ContentSource.Debrid;
            }
        }

        public object Source
        {
            get
            {
                return _rootPath;
            }
        }

        public string Name
        {
            get
            {
                return _rootPath;
            }
        }

        public bool CacheImageAllLoadCompleted { get; set; }

        public RdNetClient Client { get; private set; }
        /// <summary>
        /// Set only on children created for the "torrents" folder, and read by
        /// GetMediaFileItemsAsync to list that torrent's files without another info request.
        /// </summary>
        public Torrent Torrent { get; private set; }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            await EnsureClientAsync();

            // For the "downloads" folder, each history entry becomes an HttpNamedStream whose URL
            // callback simply returns the stored download URL.
            if (_rootPath == "downloads")
            {
                var all = await Client.Downloads.GetAsync();

                if (all.IsNotEmptyItems())
                {
                    return all.Select(c => { return new HttpNamedStream(c.DownloadUrl, (ulong)c.Filesize, c.Filename) { UrlCallback = async () => { return c.DownloadUrl; } }; }).ToArray();
                }
            }
            else if (Torrent != null)
            {
                // Only torrents whose status is "downloaded" yield files. Their host links are
                // unrestricted one at a time, so a torrent with 5 links costs 5 sequential API
                // calls before anything is returned.
                if (Torrent.Status == "downloaded")
                {
                    if (Torrent.Links.IsNotEmptyItems())
                    {
                        List<HttpNamedStream> list = new List<HttpNamedStream>();

                        foreach (var link in Torrent.Links)
                        {
                            var checkresult = await Client.Unrestrict.LinkAsync(link);

                            list.Add(new HttpNamedStream(checkresult.Download, (ulong)checkresult.Filesize, checkresult.Filename) { UrlCallback = async () => { return checkresult.Download; } });
                        }

                        return list;
                    }
                }
            }
            // Reached for empty history, unfinished torrents, torrents without links, the root or
            // "torrents" path, and a name-only accessor with no Torrent; callers get null rather
            // than an empty list.
            return null;
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            await EnsureClientAsync();

            // The root level always yields the same two fixed folders, both reusing this
            // accessor's client.
            if (_rootPath.IsEmptyItems())
            {
                return new REALDEBRIDFolderFileAccesssor[] { new REALDEBRIDFolderFileAccesssor(Client, "downloads"), new REALDEBRIDFolderFileAccesssor(Client, "torrents") };
            }
            else if (_rootPath == "torrents")
            {
                var all = await Client.Torrents.GetAsync();

                if (all.IsNotEmptyItems())
                {
                    // The torrent's Filename becomes the child's path, and the torrent itself is
                    // attached for later file listing.
                    return all.Select(c => { return new REALDEBRIDFolderFileAccesssor(Client, c.Filename) { Torrent = c }; }).ToArray();
                }
            }

            return null;
        }

        public async Task<string> DownloadAsync(DebridDownloadConfig config)
        {
            var link = config.Link;

            await EnsureClientAsync();

            if (link.IsNotEmptyItems())
            {
                TorrentAddResult added = null;

                // Each route runs only if the previous one added nothing: first the link as a
                // magnet, then the magnet a redirecting link points to, then the downloaded bytes
                // if they form a torrent file.
                if (MagnetLinkDetector.IsMagnetLink(link))
                {
                    added = await Client.Torrents.AddMagnetAsync(link);
                }

                if (added == null)
                {
                    var url = await MagnetLinkDetector.IsRedirectMagnetLink(link);

                    if (url.IsNotEmptyItems())
                    {
                        added = await Client.Torrents.AddMagnetAsync(url);
                    }
                }

                if (added == null)
                {
                    var tdata = await MagnetLinkDetector.DownloadBytesAsyncLocal(link);

                    if (tdata.IsNotEmptyItems() && MagnetLinkDetector.IsTorrentFile(tdata))
                    {
                        added = await Client.Torrents.AddFileAsync(tdata);
                    }
                }

                if (added != null)
                {
                    // The initial info supplies the file list used for selection, and it also
                    // supplies the fallback path returned at the end.
                    var torrent = await Client.Torrents.GetInfoAsync(added.Id);

                    try
                    {
                        TorrentFile found = null;

                        // Season mode selects every video file and re-reads the torrent. If it is
                        // already downloaded, links are unrestricted until a name parses as the
                        // wanted season and episode. For example, Season 2 Episode 5 matches only
                        // a name parsed as S2E5, and the first match is returned.
                        if (config.FullSeason && config.Episode > 0)
                        {
                            var all = torrent.Files.Where(c => { return c.Path.IsVideoType(); }).ToArray();

                            await Client.Torrents.SelectFilesAsync(added.Id, all.Select(c => { return c.Id.ToString(); }).ToArray());

                            var checktorrent = await Client.Torrents.GetInfoAsync(added.Id);

                            if (checktorrent.Status == "downloaded" && checktorrent.Files.IsNotEmptyItems() && checktorrent.Links.IsNotEmptyItems())
                            {
                                foreach (var link1 in checktorrent.Links)
                                {
                                    var checkresult = await Client.Unrestrict.LinkAsync(link1);
                                    var url = checkresult?.Download?.ToString();
                                    var name = checkresult?.Filename?.ToString();

                                    if (url.IsNotEmptyItems())
                                    {
                                        var (isEpisode, season, episode, season_episode, _) = ScorpioPlayer.Core.IMDb.Helper.ParseSeasonEpisode(name);

                                        if (isEpisode && season == config.Season)
                                        {
                                            if (episode == config.Episode)
                                            {
                                                return new DebridInstantDownloadResponse()
                                                {
                                                    InstantURL = url,
                                                    InstantName = name,
                                                    InstantSize = checkresult.Filesize,
                                                    Payload = added.ToJSONString().FromJSONObject<JObject>()
                                                }.ToJSONString();
                                            }
                                        }
                                    }
                                }
                            }
                            else if (config.KeepInstantOnly == true)
                            {
                                // A torrent that is not instantly downloaded is removed from the
                                // account when KeepInstantOnly is true; execution still falls
                                // through to the path fallback below.
                                await Client.Torrents.DeleteAsync(added.Id);
                            }
                        }
                        else
                        {
                            // Outside season mode, only the single largest file by bytes is
                            // selected. The first resulting link is unrestricted if the torrent
                            // already has links.
                            found = torrent.Files.OrderByDescending(c => { return c.Bytes; }).Take(1).FirstOrDefault();

                            await Client.Torrents.SelectFilesAsync(added.Id, found.Id.ToString().AsIEnumerableEX().ToArray());

                            var torrentx = await Client.Torrents.GetInfoAsync(added.Id);

                            if (torrentx.Links.IsNotEmptyItems())
                            {
                                var link1 = torrentx.Links.FirstOrDefault();

                                if (link1 != null)
                                {
                                    var checkresult = await Client.Unrestrict.LinkAsync(link1);
                                    var url = checkresult?.Download?.ToString();
                                    var name = checkresult?.Filename?.ToString();

                                    if (url.IsNotEmptyItems())
                                    {
                                        return new DebridInstantDownloadResponse()
                                        {
                                            InstantURL = url,
                                            InstantName = name,
                                            InstantSize = checkresult.Filesize,
                                            Payload = added.ToJSONString().FromJSONObject<JObject>()
                                        }.ToJSONString();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    // Fallback when no instant link was produced, including after any exception in
                    // the block above. It returns the largest file's path from the pre-selection
                    // info instead of a JSON response, or null if that info listed no files.
                    return torrent.Files.OrderByDescending(c => { return c.Bytes; }).FirstOrDefault()?.Path;
                }
            }

            // Reached when the link is empty or when none of the three routes added a torrent.
            return null;
        }

        async Task EnsureClientAsync()
        {
            if (Client == null)
            {
                // Created once per accessor chain; later calls and child accessors reuse this
                // instance.
                Client = new RdNetClient(null, null, 1);

                if (_apikey.IsNotEmptyItems())
                {
                    Client.UseApiAuthentication(_apikey);
                }
                else
                {
                    Client.UseOAuthAuthentication(client_id, client_secret, access_token, refresh_token);

                    // On the OAuth route, a token refresh is requested immediately, before any
                    // other API call is made through this client.
                    await Client.Authentication.RefreshTokenAsync();
                }
            }
        }
    }
}
