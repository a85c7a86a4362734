using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebDAVClient;
using WebDAVClient.Model;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A WebDAV folder (the client's base path when item is null); its files are read over HTTP with
    /// the client's credentials.
    /// </summary>
    public class WebDAVFolderFileAccesssor : IFolderFileAccesssor
    {
        readonly Item _item;
        readonly Client _client;
        readonly string _basePath;

        public WebDAVFolderFileAccesssor(Item item, Client client, string basePath)
        {
            _item = item;
            _client = client;
            _basePath = basePath;
        }

        /// <summary>
        /// The one file GetMediaFileItemAsync gives: a server path, or a path under the base path.
        /// </summary>
        public string FilePath { get; set; }
        public string MediaFolderPath => _item?.Href ?? _client.ServerPath("/");
        public string MediaItemName => _item?.DisplayName ?? Uri.UnescapeDataString(new Uri(_basePath).AbsolutePath.TrimEnd('/').Split('/').Last());
        public bool IsFolder => true;

        HttpNamedStream ToStream(Item item)
        {
            return new HttpNamedStream(_client.Url(item.Href), (ulong)item.ContentLength.GetValueOrDefault(), item.DisplayName, _client.HttpClient);
        }

        public async Task<IMediaFileItem> GetMediaFileItemAsync()
        {
            var item = await _client.GetItem(FilePath);
            return item == null || item.IsCollection ? null : ToStream(item);
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            return (await _client.List(MediaFolderPath, 1)).Where(c => !c.IsCollection).Select(ToStream).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            return (await _client.List(MediaFolderPath, 1)).Where(c => c.IsCollection).Select(c => new WebDAVFolderFileAccesssor(c, _client, _basePath)).ToArray();
        }
    }
}
