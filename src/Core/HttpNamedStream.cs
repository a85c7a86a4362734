using dalnefen.ScorpioPlayer.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A file reached over HTTP: its address is given, or fetched through UrlCallback when it is
    /// first needed. Client carries credentials for servers that need them.
    /// </summary>
    public class HttpNamedStream : INamedRandomAccessStream, IMediaFileItem, IHasDownloadLink
    {
        static readonly HttpClient sharedClient = new HttpClient();
        readonly string _url;

        public HttpNamedStream(string url, ulong size, string name, HttpClient client = null)
        {
            _url = url;
            Size = size;
            Name = name;
            Client = client;
        }

        public Func<Task<string>> UrlCallback { get; set; }
        public HttpClient Client { get; set; }

        public string Name { get; }
        public string DisplayName => Path.GetFileNameWithoutExtension(Name);
        public string FileType => Path.GetExtension(Name ?? "");
        public string ContentType => FileType.GetContentType();
        public ulong? Size { get; set; }
        public object Source => _url;
        public bool IsAvailable => true;
        public ContentSource ContentSource { get; set; } = ContentSource.Web;
        public object Parent { get; set; }

        public string MediaItemName => Name;
        public bool IsFolder => false;
        public long MediaFileSize => (long)Size.GetValueOrDefault();

        public async Task<string> GetDownloadLinkAsync()
        {
            return UrlCallback != null ? await UrlCallback() : _url;
        }

        public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {
            var response = await (Client ?? sharedClient).GetAsync(await GetDownloadLinkAsync(), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            return new IRandomAccessStreamOrNetStream { Stream = await response.Content.ReadAsStreamAsync() };
        }
    }
}
