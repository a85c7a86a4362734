// Replacement of the KoenZomers.OneDrive.Api package, which no registry here serves: only the
// members this library calls, doing the real refresh-token sign-in. Written from its callers.
using KoenZomers.OneDrive.Api.Entities;
using Newtonsoft.Json.Linq;

namespace KoenZomers.OneDrive.Api
{
    public class OneDriveGraphApi
    {
        static readonly HttpClient http = new();
        readonly string clientId, clientSecret;

        public OneDriveGraphApi(string clientId, string clientSecret)
        {
            (this.clientId, this.clientSecret) = (clientId, clientSecret);
        }

        public string AuthenticationRedirectUrl { get; set; }
        public string TokenUrl => Stubs.ServiceAddress.Of("/od/token", "https://login.microsoftonline.com/common/oauth2/v2.0/token");
        public string CurrentGraphApiBaseUrl => Stubs.ServiceAddress.Of("/od/graph/v1.0", "https://graph.microsoft.com/v1.0");
        public OneDriveAccessToken AccessToken { get; private set; }

        public async Task<OneDriveAccessToken> AuthenticateUsingRefreshToken(string refreshToken)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = clientId, ["client_secret"] = clientSecret, ["refresh_token"] = refreshToken,
                ["grant_type"] = "refresh_token", ["redirect_uri"] = AuthenticationRedirectUrl,
            });
            using var response = await http.PostAsync(TokenUrl, form);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Sign-in refused: {(body.StartsWith('{') ? (string)JObject.Parse(body)["error_description"] ?? body : body)}");
            }
            return AccessToken = JObject.Parse(body).ToObject<OneDriveAccessToken>();
        }
    }
}

namespace KoenZomers.OneDrive.Api.Entities
{
    public class OneDriveAccessToken
    {
        [Newtonsoft.Json.JsonProperty("access_token")] public string AccessToken { get; set; }
    }
}
