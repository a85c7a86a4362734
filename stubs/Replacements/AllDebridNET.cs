// Replacement of the AllDebridNET package (an AllDebrid client), which no registry here serves:
// only the members this library calls, doing the real REST requests. Written from its callers.
using Newtonsoft.Json.Linq;

namespace AllDebridNET
{
    public class AllDebridNETClient
    {
        readonly HttpClient http = new();
        readonly string agent, apiKey;
        string BaseUrl => Stubs.ServiceAddress.Of("/ad/v4", "https://api.alldebrid.com/v4");

        public AllDebridNETClient(string agent, string apiKey)
        {
            (this.agent, this.apiKey) = (agent, apiKey);
            User = new UserApi(this);
            Magnet = new MagnetApi(this);
            Links = new LinksApi(this);
        }

        public UserApi User { get; }
        public MagnetApi Magnet { get; }
        public LinksApi Links { get; }

        /// <summary>
        /// The answer's data; an error status throws with its message.
        /// </summary>
        internal async Task<JToken> SendAsync(string path, HttpContent form = null)
        {
            var url = $"{BaseUrl}{path}{(path.Contains('?') ? '&' : '?')}agent={Uri.EscapeDataString(agent ?? "")}&apikey={Uri.EscapeDataString(apiKey ?? "")}";
            using var response = form == null ? await http.GetAsync(url) : await http.PostAsync(url, form);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            return (string)body["status"] == "success" ? body["data"] : throw new AllDebridException((string)body["error"]?["message"] ?? response.ReasonPhrase);
        }
    }

    public class AllDebridException(string message) : Exception(message);

    public class UserApi(AllDebridNETClient client)
    {
        public async Task<User> GetAsync() => (await client.SendAsync("/user"))["user"].ToObject<User>();
    }

    public class MagnetApi(AllDebridNETClient client)
    {
        public async Task<MagnetUpload> UploadMagnetAsync(string magnet) =>
            (await client.SendAsync("/magnet/upload?magnets[]=" + Uri.EscapeDataString(magnet)))["magnets"].First.ToObject<MagnetUpload>();

        public async Task<MagnetUpload> UploadFileAsync(byte[] torrent)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(torrent), "files[]", "upload.torrent" } };
            return (await client.SendAsync("/magnet/upload/file", form))["files"].First.ToObject<MagnetUpload>();
        }

        public async Task<List<MagnetStatus>> StatusAllAsync() => (await client.SendAsync("/magnet/status"))["magnets"].ToObject<List<MagnetStatus>>();

        public Task DeleteAsync(long id) => client.SendAsync("/magnet/delete?id=" + id);
    }

    public class LinksApi(AllDebridNETClient client)
    {
        public async Task<LinkUnlocked> UnlockAsync(string link) => (await client.SendAsync("/link/unlock?link=" + Uri.EscapeDataString(link))).ToObject<LinkUnlocked>();
    }

    public class User
    {
        public string Username { get; set; }
        public bool IsPremium { get; set; }
    }

    public class MagnetUpload
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public bool Ready { get; set; }
    }

    public class MagnetStatus
    {
        public string Filename { get; set; }
        public List<MagnetLinkFile> Links { get; set; }
    }

    public class MagnetLinkFile
    {
        public string Link { get; set; }
        public string Filename { get; set; }
        public long Size { get; set; }
    }

    public class LinkUnlocked
    {
        public string Link { get; set; }
    }
}
