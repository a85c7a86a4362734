using dalnefen.Toolkit14;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace dalnefen.ScorpioPlayer.Core.Aria2
{
    /// <summary>
    /// An aria2 server over its JSON-RPC interface, with the "token:" secret.
    /// </summary>
    public class AriaManager
    {
        static readonly HttpClient http = new HttpClient();
        readonly string _url, _secret;

        public AriaManager(string url, string secret)
        {
            _url = url;
            _secret = secret;
        }

        async Task<JToken> CallAsync(string method, params object[] parameters)
        {
            var request = new { jsonrpc = "2.0", id = Guid.NewGuid().ToString("N"), method, @params = new object[] { $"token:{_secret}" }.Concat(parameters) };
            using var response = await http.PostAsync(_url, new StringContent(request.ToJSONString(), Encoding.UTF8, "application/json"));
            var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            return answer["error"] is JToken error ? throw new InvalidOperationException($"aria2: {error["message"]}") : answer["result"];
        }

        /// <summary>
        /// Queues the link; returns the gid of the new download.
        /// </summary>
        public async Task<string> AddUriAsync(string uri)
        {
            return (string)await CallAsync("aria2.addUri", (object)new[] { uri });
        }

        public async Task<JToken> GetGlobalOptionAsync()
        {
            return await CallAsync("aria2.getGlobalOption");
        }
    }
}

namespace dalnefen.Toolkit
{
    public class KeyUrl
    {
        public string Key { get; set; }
        public string Url { get; set; }
    }
}
