/*
 * Builds Graph drive requests from a slash-separated path and lists or resolves the items there.
 * Every request goes through GetAsync: on first use it creates a DefaultOneDriveGraphApi if no
 * bridge was set, signs in when the bridge has no access token, then sends a bearer-authorized GET
 * relative to the bridge's base URL. Child folders get the same bridge object, so one sign-in
 * serves the whole tree. Files become HttpNamedStream over the item's download URL.
 */
using dalnefen.ScorpioPlayer.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A OneDrive folder (or, through GetMediaFileItemAsync, file) at a path, over the Graph drive
    /// API; it signs in once through its bridge, which its children share.
    /// </summary>
    public class ONEDRIVEFolderFileAccesssor : IFolderFileAccesssor
    {
        /// <summary>
        /// One HttpClient is shared by all instances; each request sets its own Authorization
        /// header rather than relying on a default one.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        readonly string _clientId, _clientKey, _token, _path;

        public ONEDRIVEFolderFileAccesssor(string clientId, string clientKey, string token, string path)
        {
            _clientId = clientId;
            _clientKey = clientKey;
            _token = token;
            _path = path;
        }

        /// <summary>
        /// Signs in and gives the access token; a DefaultOneDriveGraphApi when none is set.
        /// </summary>
        public interface IOneDriveGraphApi
        {
            string AccessToken { get; }
            string CurrentGraphApiBaseUrl { get; }
            Task<IOneDriveGraphApi> InitAsync(string clientId, string clientKey, string rToken);
        }

        public IOneDriveGraphApi BridgeOverride { get; set; }

        string CleanPath => (_path ?? "").CleanPath();
        public string Name => CleanPath.Split('/').Last();
        public string MediaFolderPath => "/" + CleanPath;
        public string MediaItemName => Name;
        public bool IsFolder => true;

        async Task<JObject> GetAsync(string drivePath)
        {
            BridgeOverride ??= new DefaultOneDriveGraphApi();
            if (BridgeOverride.AccessToken.IsEmptyItems())
            {
                await BridgeOverride.InitAsync(_clientId, _clientKey, _token);
            }
            var request = new HttpRequestMessage(HttpMethod.Get, BridgeOverride.CurrentGraphApiBaseUrl + "/me/drive/" + drivePath);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BridgeOverride.AccessToken);
            using var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The path uses Graph's root:/path: form with each segment escaped, and "/children" is
        /// appended after it; e.g. "Music/My Songs" gives "root:/Music/My%20Songs:". An empty path
        /// addresses the drive root.
        /// </summary>
        string ItemPath => CleanPath.Length == 0 ? "root" : "root:/" + string.Join("/", CleanPath.Split('/').Select(Uri.EscapeDataString)) + ":";

        static HttpNamedStream ToStream(JToken item)
        {
            return new HttpNamedStream((string)item["@microsoft.graph.downloadUrl"], (ulong?)item["size"] ?? 0, (string)item["name"]);
        }

        async Task<JToken[]> ChildrenAsync()
        {
            return (await GetAsync(ItemPath + "/children"))["value"]?.ToArray() ?? Array.Empty<JToken>();
        }

        public async Task<IMediaFileItem> GetMediaFileItemAsync()
        {
            // For an item's own metadata, the trailing colon is dropped, e.g. "root:/Music/a.mp3".
            // An item without a file facet, such as a folder, gives null.
            var item = await GetAsync(CleanPath.Length == 0 ? "root" : ItemPath.TrimEnd(':'));
            return item["file"] != null ? ToStream(item) : null;
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            return (await ChildrenAsync()).Where(c => c["file"] != null).Select(ToStream).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            // Children are built from the unescaped path plus the raw name; escaping happens only
            // when ItemPath forms a request.
            return (await ChildrenAsync()).Where(c => c["folder"] != null)
                .Select(c => new ONEDRIVEFolderFileAccesssor(_clientId, _clientKey, _token, $"{CleanPath}/{c["name"]}") { BridgeOverride = BridgeOverride }).ToArray();
        }
    }
}
