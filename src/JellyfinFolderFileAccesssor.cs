/*
 * All accessors in one tree share a Session holding the base URL, the credentials and one
 * HttpClient; after the first request it also holds the access token and user id, so sign-in
 * happens once per tree. Every listing goes through ItemsAsync, which picks a query, and GetAsync,
 * which sends it with the token header. Folder entries become child accessors over the same
 * session and ContentSource. Other entries become stream URLs that carry the token as api_key.
 */
using dalnefen.ScorpioPlayer.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A folder of an Emby or Jellyfin server over its REST API: signed in by user name and password
    /// (or the API key), the root lists the user's views, a folder its children, and ItemIds the items
    /// of those ids; each file streams from the server.
    /// </summary>
    public class JellyfinFolderFileAccesssor : IFolderFileAccesssor
    {
        readonly Session _session;
        readonly string _parentId;
        readonly string _name;

        public JellyfinFolderFileAccesssor(string url, string username, string password, string key)
        {
            _session = new Session { Url = url?.TrimEnd('/'), UserName = username, Password = password, Key = key };
        }

        JellyfinFolderFileAccesssor(Session session, string parentId, string name, ContentSource contentSource)
        {
            _session = session;
            _parentId = parentId;
            _name = name;
            ContentSource = contentSource;
        }

        public ContentSource ContentSource { get; set; } = ContentSource.JELLYFIN;
        public string[] ItemIds { get; set; }
        public string MediaFolderPath => $"{_session.Url}/{_parentId}";
        public string MediaItemName => _name ?? _session.Url;
        public bool IsFolder => true;

        class Session
        {
            public string Url, UserName, Password, Key, Token, UserId;
            public readonly HttpClient Http = new HttpClient();
        }

        async Task<JToken> GetAsync(string pathAndQuery)
        {
            await SignInAsync();
            var request = new HttpRequestMessage(HttpMethod.Get, _session.Url + pathAndQuery);
            request.Headers.Add("X-Emby-Token", _session.Token);
            using var response = await _session.Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JToken.Parse(await response.Content.ReadAsStringAsync());
        }

        async Task SignInAsync()
        {
            if (_session.Token != null)
            {
                return;
            }
            // Password sign-in is used when a password is given or no key is set. Only a key
            // without a password takes the other branch, which uses the key directly as the token.
            if (_session.Password.IsNotEmptyItems() || _session.Key.IsEmptyItems())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, _session.Url + "/Users/AuthenticateByName")
                {
                    Content = new StringContent(new { Username = _session.UserName, Pw = _session.Password }.ToJSONString(), Encoding.UTF8, "application/json"),
                };
                request.Headers.Add("X-Emby-Authorization", "MediaBrowser Client=\"dalnefen.Toolkit14\", Device=\"Toolkit14\", DeviceId=\"Toolkit14\", Version=\"1.0\"");
                using var response = await _session.Http.SendAsync(request);
                response.EnsureSuccessStatusCode();
                var auth = JObject.Parse(await response.Content.ReadAsStringAsync());
                _session.Token = (string)auth["AccessToken"];
                _session.UserId = (string)auth["User"]?["Id"];
            }
            else
            {
                // The token must be set before GetAsync, because GetAsync calls SignInAsync, which
                // then returns early instead of recursing. The user is matched by name, falling
                // back to the first user listed; an empty user list makes First throw.
                _session.Token = _session.Key;
                var users = await GetAsync("/Users");
                _session.UserId = (string)(users.FirstOrDefault(c => (string)c["Name"] == _session.UserName) ?? users.First())["Id"];
            }
        }

        async Task<JToken[]> ItemsAsync()
        {
            await SignInAsync();
            string query;
            // ItemIds take precedence over the parent id, so an accessor with ids lists exactly
            // those items wherever it sits in the tree. The views query at the root asks for no
            // MediaSources field.
            if (ItemIds.IsNotEmptyItems())
            {
                query = $"/Users/{_session.UserId}/Items?Ids={string.Join(",", ItemIds.Select(Uri.EscapeDataString))}&Fields=MediaSources";
            }
            else if (_parentId == null)
            {
                query = $"/Users/{_session.UserId}/Views";
            }
            else
            {
                query = $"/Users/{_session.UserId}/Items?ParentId={Uri.EscapeDataString(_parentId)}&Fields=MediaSources";
            }
            return (await GetAsync(query))["Items"]?.ToArray() ?? Array.Empty<JToken>();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            return (await ItemsAsync()).Where(c => (bool?)c["IsFolder"] == true)
                .Select(c => new JellyfinFolderFileAccesssor(_session, (string)c["Id"], (string)c["Name"], ContentSource)).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            // Files stream with static=true and the token in the query string. The size comes from
            // the first media source, or is 0 when the item has none.
            return (await ItemsAsync()).Where(c => (bool?)c["IsFolder"] != true).Select(c => new HttpNamedStream(
                $"{_session.Url}/Videos/{Uri.EscapeDataString((string)c["Id"])}/stream?static=true&api_key={Uri.EscapeDataString(_session.Token)}",
                (ulong?)c["MediaSources"]?.FirstOrDefault()?["Size"] ?? 0, (string)c["Name"]) { ContentSource = ContentSource }).ToArray();
        }
    }
}
