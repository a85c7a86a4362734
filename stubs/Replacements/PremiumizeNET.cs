// Replacement of the PremiumizeNET package (a Premiumize client), which no registry here serves:
// only the members this library calls, doing the real REST requests. Written from its callers.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PremiumizeNET
{
    public class PremiumizeNETClient
    {
        readonly HttpClient http = new();
        readonly string apiKey;
        string BaseUrl => Stubs.ServiceAddress.Of("/pm/api", "https://www.premiumize.me/api");

        public PremiumizeNETClient(string apiKey)
        {
            this.apiKey = apiKey;
            Account = new AccountApi(this);
            Transfers = new TransfersApi(this);
            Items = new ItemsApi(this);
            Folder = new FolderApi(this);
        }

        public AccountApi Account { get; }
        public TransfersApi Transfers { get; }
        public ItemsApi Items { get; }
        public FolderApi Folder { get; }

        /// <summary>
        /// The answer's fields; a status other than success throws with its message.
        /// </summary>
        internal async Task<JObject> SendAsync(string path, HttpContent form = null)
        {
            var url = $"{BaseUrl}{path}{(path.Contains('?') ? '&' : '?')}apikey={Uri.EscapeDataString(apiKey ?? "")}";
            using var response = form == null ? await http.GetAsync(url) : await http.PostAsync(url, form);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            return (string)body["status"] == "success" ? body : throw new PremiumizeException((string)body["message"] ?? response.ReasonPhrase);
        }

        internal static FormUrlEncodedContent Form(string key, string value) => new([new KeyValuePair<string, string>(key, value)]);
    }

    public class PremiumizeException(string message) : Exception(message);

    public class AccountApi(PremiumizeNETClient client)
    {
        public async Task<AccountInfo> InfoAsync() => (await client.SendAsync("/account/info")).ToObject<AccountInfo>();
    }

    public class TransfersApi(PremiumizeNETClient client)
    {
        public async Task<List<Transfer>> ListAsync() => (await client.SendAsync("/transfer/list"))["transfers"].ToObject<List<Transfer>>();

        public async Task<TransferCreateResponse> CreateAsync(string src) =>
            (await client.SendAsync("/transfer/create", PremiumizeNETClient.Form("src", src))).ToObject<TransferCreateResponse>();

        public async Task<TransferCreateResponse> CreateAsync(byte[] torrent)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(torrent), "file", "upload.torrent" } };
            return (await client.SendAsync("/transfer/create", form)).ToObject<TransferCreateResponse>();
        }

        public async Task<DirectDL> DirectDLAsync(string src) => (await client.SendAsync("/transfer/directdl", PremiumizeNETClient.Form("src", src))).ToObject<DirectDL>();

        public Task DeleteAsync(string id) => client.SendAsync("/transfer/delete", PremiumizeNETClient.Form("id", id));
    }

    public class ItemsApi(PremiumizeNETClient client)
    {
        public async Task<ItemDetails> DetailsAsync(string id) => (await client.SendAsync("/item/details?id=" + Uri.EscapeDataString(id))).ToObject<ItemDetails>();
        public async Task<List<ItemDetails>> ListAllAsync() => (await client.SendAsync("/item/listall"))["files"].ToObject<List<ItemDetails>>();
    }

    public class FolderApi(PremiumizeNETClient client)
    {
        public async Task<FolderList> ListAsync(string id) => (await client.SendAsync("/folder/list?id=" + Uri.EscapeDataString(id ?? ""))).ToObject<FolderList>();
    }

    public class AccountInfo
    {
        [JsonProperty("customer_id")] public string CustomerId { get; set; }
        [JsonProperty("premium_until")] public long? PremiumUntil { get; set; }
    }

    public class Transfer
    {
        public string Name { get; set; }
        [JsonProperty("file_id")] public string FileId { get; set; }
        [JsonProperty("folder_id")] public string FolderId { get; set; }
    }

    public class TransferCreateResponse
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }

    public class DirectDL
    {
        public List<DirectDLContent> Content { get; set; }
    }

    public class DirectDLContent
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Link { get; set; }
    }

    public class ItemDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Link { get; set; }
    }

    public class FolderList
    {
        public List<ItemContent> Content { get; set; }
    }

    public class ItemContent
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public string Link { get; set; }
        [JsonProperty("folder_id")] public string FolderId { get; set; }
    }
}
