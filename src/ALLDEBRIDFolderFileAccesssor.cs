using AllDebridNET;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// An AllDebrid account as a folder tree: the root lists "torrents", "torrents" one child per
    /// magnet, and a child its files, whose links are unlocked when first read.
    /// </summary>
    public class ALLDEBRIDFolderFileAccesssor : IFolderFileAccesssor, IDebridDownload
    {
        readonly string _clientId;
        readonly string _apiKey;
        readonly string _rootPath;

        public ALLDEBRIDFolderFileAccesssor(string clientId, string apiKey, string path = null)
        {
            _clientId = clientId;
            _apiKey = apiKey;
            _rootPath = path;
        }

        public AllDebridNETClient Client { get; private set; }
        MagnetStatus Magnet { get; set; }

        public string Name => _rootPath;
        public string MediaFolderPath => _rootPath;
        public string MediaItemName => _rootPath;
        public bool IsFolder => true;

        AllDebridNETClient EnsureClient()
        {
            if (Client == null)
            {
                Client = new AllDebridNETClient(_clientId.IfEmptyUse("iOS/Android"), _apiKey);
            }
            return Client;
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            var client = EnsureClient();
            // Only a child built from a magnet has files; null elsewhere, as with its siblings.
            return Magnet?.Links?.Select(c => new HttpNamedStream(null, (ulong)c.Size, c.Filename)
            {
                UrlCallback = async () => { return (await client.Links.UnlockAsync(c.Link)).Link; },
            }).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            var client = EnsureClient();
            if (_rootPath.IsEmptyItems())
            {
                return new[] { new ALLDEBRIDFolderFileAccesssor(_clientId, _apiKey, "torrents") { Client = client } };
            }
            if (_rootPath == "torrents")
            {
                return (await client.Magnet.StatusAllAsync()).Select(c => new ALLDEBRIDFolderFileAccesssor(_clientId, _apiKey, c.Filename) { Client = client, Magnet = c }).ToArray();
            }
            return null;
        }

        /// <summary>
        /// Adds the link as a magnet, a redirect to a magnet or a torrent file, and returns the JSON of
        /// what was added; with KeepInstantOnly a magnet that is not ready at once is removed again.
        /// Null when the link is empty or none of them is added.
        /// </summary>
        public async Task<string> DownloadAsync(DebridDownloadConfig config)
        {
            var link = config?.Link;
            var client = EnsureClient();
            if (link.IsEmptyItems())
            {
                return null;
            }
            MagnetUpload added = null;
            if (MagnetLinkDetector.IsMagnetLink(link))
            {
                added = await client.Magnet.UploadMagnetAsync(link);
            }
            if (added == null && await MagnetLinkDetector.IsRedirectMagnetLink(link) is string redirect && MagnetLinkDetector.IsMagnetLink(redirect))
            {
                added = await client.Magnet.UploadMagnetAsync(redirect);
            }
            if (added == null && await MagnetLinkDetector.DownloadBytesAsyncLocal(link) is byte[] data && MagnetLinkDetector.IsTorrentFile(data))
            {
                added = await client.Magnet.UploadFileAsync(data);
            }
            if (added == null)
            {
                return null;
            }
            if (config.KeepInstantOnly && !added.Ready)
            {
                await client.Magnet.DeleteAsync(added.Id);
            }
            return added.ToJSONString(true, true);
        }
    }
}
