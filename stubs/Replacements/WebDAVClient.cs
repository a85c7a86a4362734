// Replacement of the WebDAVClient package, which no registry here serves: only the members this
// library calls, doing real PROPFIND and GET requests over HttpClient. Written from its callers.
using System.Net;
using System.Text;
using System.Xml.Linq;
using WebDAVClient.Model;

namespace WebDAVClient
{
    public class Client
    {
        static readonly XNamespace Dav = "DAV:";

        public Client(NetworkCredential credential)
        {
            HttpClient = new HttpClient(new HttpClientHandler { Credentials = credential, PreAuthenticate = true });
        }

        public string Server { get; set; }
        public int? Port { get; set; }
        public string BasePath { get; set; } = "/";
        public string Schema { get; set; } = "http";

        /// <summary>
        /// Carries the credentials, for reading a file's bytes with GET.
        /// </summary>
        public HttpClient HttpClient { get; }

        /// <summary>
        /// The server path of a path under BasePath; a path that already starts with BasePath is kept.
        /// </summary>
        public string ServerPath(string path)
        {
            var basePath = "/" + (BasePath ?? "").Trim('/');
            path = "/" + (path ?? "").TrimStart('/');
            return basePath == "/" || path.StartsWith(basePath + "/") || path == basePath ? path : basePath + path;
        }

        public string Url(string serverPath) => new UriBuilder(Schema, Server, Port ?? -1, serverPath).Uri.AbsoluteUri;

        /// <summary>
        /// The children of the folder at path (the folder itself left out).
        /// </summary>
        public async Task<IEnumerable<Item>> List(string path = "/", int? depth = 1)
        {
            var self = ServerPath(path).TrimEnd('/');
            return (await PropFind(ServerPath(path), depth ?? 1)).Where(c => c.Href.TrimEnd('/') != self).ToArray();
        }

        public async Task<Item> GetItem(string path = "/")
        {
            return (await PropFind(ServerPath(path), 0)).FirstOrDefault();
        }

        async Task<Item[]> PropFind(string serverPath, int depth)
        {
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), Url(serverPath))
            {
                Content = new StringContent("<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><allprop/></propfind>", Encoding.UTF8, "application/xml"),
            };
            request.Headers.Add("Depth", depth.ToString());
            using var response = await HttpClient.SendAsync(request);
            if ((int)response.StatusCode != 207)
            {
                throw new WebDAVException($"PROPFIND {serverPath}: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            var xml = XDocument.Parse(await response.Content.ReadAsStringAsync());
            return xml.Descendants(Dav + "response").Select(r =>
            {
                var href = WebUtility.UrlDecode(new Uri(new Uri(Url("/")), r.Element(Dav + "href")?.Value ?? "").AbsolutePath);
                var prop = r.Descendants(Dav + "prop").FirstOrDefault();
                var isCollection = prop?.Element(Dav + "resourcetype")?.Element(Dav + "collection") != null;
                long.TryParse(prop?.Element(Dav + "getcontentlength")?.Value, out var length);
                var name = prop?.Element(Dav + "displayname")?.Value;
                return new Item
                {
                    Href = href,
                    IsCollection = isCollection,
                    ContentLength = length,
                    DisplayName = string.IsNullOrEmpty(name) ? href.TrimEnd('/').Split('/').Last() : name,
                };
            }).ToArray();
        }
    }

    public class WebDAVException(string message) : Exception(message);
}

namespace WebDAVClient.Model
{
    public class Item
    {
        public string Href { get; set; }
        public string DisplayName { get; set; }
        public bool IsCollection { get; set; }
        public long? ContentLength { get; set; }
    }
}
