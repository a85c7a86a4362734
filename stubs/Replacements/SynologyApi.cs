// Replacement of the Synology.Api.Client package, which no registry here serves: only the members
// this library calls, speaking the NAS web API (/webapi/...) over HTTP. Written from its callers.
using Newtonsoft.Json.Linq;
using Synology.Api.Client.Apis.DownloadStation.Task.Models;

namespace Synology.Api.Client
{
    public class SynologyClient
    {
        readonly HttpClient http = new();
        readonly string url;
        string sid;

        public SynologyClient(string url)
        {
            this.url = url.TrimEnd('/');
        }

        /// <summary>
        /// The answer's data; "success": false throws with the error code.
        /// </summary>
        internal async Task<JToken> CallAsync(string cgi, string api, int version, string method, params (string, string)[] parameters)
        {
            var query = string.Join("&", new[] { ("api", api), ("version", version.ToString()), ("method", method) }.Concat(parameters)
                .Concat(sid == null ? [] : new[] { ("_sid", sid) }).Select(c => $"{c.Item1}={Uri.EscapeDataString(c.Item2 ?? "")}"));
            var body = JObject.Parse(await http.GetStringAsync($"{url}/webapi/{cgi}?{query}"));
            return (bool?)body["success"] == true ? body["data"] : throw new SynologyApiException((int?)body["error"]?["code"] ?? 0, $"{api}.{method}");
        }

        public InfoApi InfoApi() => new(this);
        public FileStationApi FileStationApi() => new(this);
        public DownloadStationApi DownloadStationApi() => new(this);

        public async Task LoginAsync(string user, string password, string otpCode)
        {
            var data = await CallAsync("auth.cgi", "SYNO.API.Auth", 3, "login", ("account", user), ("passwd", password), ("otp_code", otpCode), ("session", "DownloadStation"), ("format", "sid"));
            sid = (string)data["sid"];
        }

        public async Task LogoutAsync()
        {
            await CallAsync("auth.cgi", "SYNO.API.Auth", 1, "logout", ("session", "DownloadStation"));
            sid = null;
        }
    }

    public class SynologyApiException(int code, string call) : Exception($"{call} failed with error code {code}");

    public class InfoApi(SynologyClient client)
    {
        public async Task<JToken> QueryAsync() => await client.CallAsync("query.cgi", "SYNO.API.Info", 1, "query", ("query", "all"));
    }

    public class FileStationApi(SynologyClient client)
    {
        public FileStationListEndpoint ListEndpoint() => new(client);
    }

    public class FileStationListEndpoint(SynologyClient client)
    {
        public async Task<FileStationListShareResponse> ListSharesAsync() =>
            (await client.CallAsync("entry.cgi", "SYNO.FileStation.List", 2, "list_share")).ToObject<FileStationListShareResponse>();
    }

    public class FileStationListShareResponse
    {
        public List<FileStationShare> Shares { get; set; }
    }

    public class FileStationShare
    {
        public string Name { get; set; }
    }

    public class DownloadStationApi(SynologyClient client)
    {
        public DownloadStationTaskEndpoint TaskEndpoint() => new(client);
    }

    public class DownloadStationTaskEndpoint(SynologyClient client)
    {
        public async Task<DownloadStationTaskCreateResponse> CreateAsync(DownloadStationTaskCreateRequest request) =>
            ((await client.CallAsync("DownloadStation/task.cgi", "SYNO.DownloadStation.Task", 1, "create", ("uri", request.Uri), ("destination", request.Destination)))
                ?? new JObject()).ToObject<DownloadStationTaskCreateResponse>();
    }

    public class DownloadStationTaskCreateResponse
    {
        [Newtonsoft.Json.JsonProperty("task_id")] public List<string> TaskId { get; set; }
    }
}

namespace Synology.Api.Client.Apis.DownloadStation.Task.Models
{
    public class DownloadStationTaskCreateRequest(string uri, string destination)
    {
        public string Uri { get; } = uri;
        public string Destination { get; } = destination;
    }
}
