// Replacement of the RDNET package (a Real-Debrid client), which no registry here serves: only the
// members this library calls, doing the real REST requests. Written from its callers.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;

namespace RDNET
{
    public class RdNetClient
    {
        internal readonly HttpClient Http;
        internal string Token;
        internal string ClientId, ClientSecret, RefreshToken;
        internal string BaseUrl => Stubs.ServiceAddress.Of("/rd/rest/1.0", "https://api.real-debrid.com/rest/1.0");
        internal string OAuthUrl => Stubs.ServiceAddress.Of("/rd/oauth/v2", "https://api.real-debrid.com/oauth/v2");

        /// <summary>
        /// The stub ignores appId and retryCount and never retries a failed request, whereas RDNET
        /// retries failed requests up to retryCount.
        /// </summary>
        public RdNetClient(string appId = null, HttpClient httpClient = null, int retryCount = 1)
        {
            Http = httpClient ?? new HttpClient();
            Authentication = new AuthenticationApi(this);
            User = new UserApi(this);
            Downloads = new DownloadsApi(this);
            Torrents = new TorrentsApi(this);
            Unrestrict = new UnrestrictApi(this);
        }

        public AuthenticationApi Authentication { get; }
        public UserApi User { get; }
        public DownloadsApi Downloads { get; }
        public TorrentsApi Torrents { get; }
        public UnrestrictApi Unrestrict { get; }

        public void UseApiAuthentication(string apiKey) => Token = apiKey;

        public void UseOAuthAuthentication(string clientId, string clientSecret, string accessToken, string refreshToken)
        {
            (ClientId, ClientSecret, Token, RefreshToken) = (clientId, clientSecret, accessToken, refreshToken);
        }

        internal async Task<string> SendAsync(HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            using var response = await Http.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new RealDebridException(body.Length > 0 && body.TrimStart().StartsWith('{') ? (string)JObject.Parse(body)["error"] ?? body : response.ReasonPhrase);
            }
            return body;
        }

        internal async Task<T> GetAsync<T>(string path) => JsonConvert.DeserializeObject<T>(await SendAsync(HttpMethod.Get, path));

        internal static FormUrlEncodedContent Form(params (string, string)[] fields) => new(fields.Select(c => new KeyValuePair<string, string>(c.Item1, c.Item2)));
    }

    public class RealDebridException(string message) : Exception(message);

    public class AuthenticationApi(RdNetClient client)
    {
        /// <summary>
        /// Exchanges the refresh token for a new access token, which the client then uses.
        /// </summary>
        public async Task<string> RefreshTokenAsync()
        {
            using var response = await client.Http.PostAsync(client.OAuthUrl + "/token", RdNetClient.Form(("client_id", client.ClientId),
                ("client_secret", client.ClientSecret), ("code", client.RefreshToken), ("grant_type", "http://oauth.net/grant_type/device/1.0")));
            var body = await response.Content.ReadAsStringAsync();
            return client.Token = response.IsSuccessStatusCode ? (string)JObject.Parse(body)["access_token"] : throw new RealDebridException(body);
        }
    }

    public class UserApi(RdNetClient client)
    {
        public Task<User> GetAsync() => client.GetAsync<User>("/user");
    }

    public class DownloadsApi(RdNetClient client)
    {
        public Task<List<Download>> GetAsync() => client.GetAsync<List<Download>>("/downloads");
    }

    public class TorrentsApi(RdNetClient client)
    {
        public Task<List<Torrent>> GetAsync() => client.GetAsync<List<Torrent>>("/torrents");
        public Task<Torrent> GetInfoAsync(string id) => client.GetAsync<Torrent>("/torrents/info/" + Uri.EscapeDataString(id));

        public async Task<TorrentAddResult> AddMagnetAsync(string magnet) =>
            JsonConvert.DeserializeObject<TorrentAddResult>(await client.SendAsync(HttpMethod.Post, "/torrents/addMagnet", RdNetClient.Form(("magnet", magnet))));

        public async Task<TorrentAddResult> AddFileAsync(byte[] file) =>
            JsonConvert.DeserializeObject<TorrentAddResult>(await client.SendAsync(HttpMethod.Put, "/torrents/addTorrent", new ByteArrayContent(file)));

        public Task SelectFilesAsync(string id, string[] fileIds) =>
            client.SendAsync(HttpMethod.Post, "/torrents/selectFiles/" + Uri.EscapeDataString(id), RdNetClient.Form(("files", string.Join(",", fileIds))));

        public Task DeleteAsync(string id) => client.SendAsync(HttpMethod.Delete, "/torrents/delete/" + Uri.EscapeDataString(id));
    }

    public class UnrestrictApi(RdNetClient client)
    {
        public async Task<UnrestrictLink> LinkAsync(string link) =>
            JsonConvert.DeserializeObject<UnrestrictLink>(await client.SendAsync(HttpMethod.Post, "/unrestrict/link", RdNetClient.Form(("link", link))));
    }

    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Type { get; set; }
        public DateTimeOffset? Expiration { get; set; }
    }

    public class Download
    {
        public string Filename { get; set; }
        public long Filesize { get; set; }
        [JsonProperty("download")]
        public string DownloadUrl { get; set; }
    }

    public class Torrent
    {
        public string Filename { get; set; }
        public string Status { get; set; }
        public List<string> Links { get; set; }
        public List<TorrentFile> Files { get; set; }
    }

    public class TorrentFile
    {
        public long Id { get; set; }
        public string Path { get; set; }
        public long Bytes { get; set; }
    }

    public class TorrentAddResult
    {
        public string Id { get; set; }
        public string Uri { get; set; }
    }

    public class UnrestrictLink
    {
        public string Filename { get; set; }
        public long Filesize { get; set; }
        public string Download { get; set; }
    }
}
