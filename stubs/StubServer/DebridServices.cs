// Stand-ins of three debrid services (Real-Debrid under /rd, Premiumize under /pm, AllDebrid under
// /ad), answering the requests of this project's replaced clients. The account is checked by API key
// (--DebridApiKey, default dk). A torrent is added by magnet (its dn names it), by a link that
// redirects to a magnet (/redirect?to=...), or by .torrent bytes; its files are the files of the
// data folder's debrid/<name>/, and it is "downloaded" when that folder exists. Direct links are
// served as files.
using System.Text.Json.Nodes;
using MonoTorrent;

namespace Stubs;

public static class DebridServices
{
    class Added
    {
        public long Id;
        public string Name, Hash;
        public HashSet<int> Selected;
    }

    public static void Map(WebApplication app, string data)
    {
        var root = Path.Combine(data, "debrid");
        var key = app.Configuration["DebridApiKey"] ?? "dk";
        var lists = new Dictionary<string, List<Added>> { ["rd"] = [], ["pm"] = [], ["ad"] = [] };
        var downloads = new List<object>();
        long nextId = 1;
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        string Folder(Added t) => Path.Combine(root, t.Name);
        bool Downloaded(Added t) => Directory.Exists(Folder(t));
        string[] Files(Added t) => Downloaded(t) ? Directory.GetFiles(Folder(t), "*", SearchOption.AllDirectories).Order().Select(c => Path.GetRelativePath(Folder(t), c).Replace('\\', '/')).ToArray() : [];
        long Size(Added t, string file) => new FileInfo(Path.Combine(Folder(t), file)).Length;
        string Direct(HttpRequest r, Added t, string file) => $"{Base(r)}/files/debrid/{Uri.EscapeDataString(t.Name)}/{string.Join("/", file.Split('/').Select(Uri.EscapeDataString))}";
        Added Find(string service, string id) => lists[service].FirstOrDefault(c => c.Id.ToString() == id);

        // A magnet, a link of this server that redirects to one, or a .torrent file of its data folder.
        (string Name, string Hash)? Resolve(string source, byte[] torrent = null)
        {
            if (torrent != null) return Torrent.TryLoad(torrent, out var t) ? (t.Name, t.InfoHash) : null;
            if (MagnetLink.TryParse(source, out var magnet)) return (magnet.Name ?? magnet.InfoHash, magnet.InfoHash);
            if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.AbsolutePath == "/redirect") return Resolve(System.Web.HttpUtility.ParseQueryString(uri.Query)["to"]);
            if (uri?.AbsolutePath.StartsWith("/files/") == true && File.Exists(Path.Combine(data, Uri.UnescapeDataString(uri.AbsolutePath[7..]))))
                return Resolve(null, File.ReadAllBytes(Path.Combine(data, Uri.UnescapeDataString(uri.AbsolutePath[7..]))));
            return null;
        }

        Added Add(string service, (string Name, string Hash) found)
        {
            lock (lists)
            {
                var added = new Added { Id = nextId++, Name = found.Name, Hash = found.Hash };
                lists[service].Add(added);
                return added;
            }
        }

        app.MapGet("/redirect", (string to) => Results.Redirect(to));

        // Real-Debrid: bearer token, JSON bodies, errors as {"error": ...} with an error status.
        var rd = app.MapGroup("/rd/rest/1.0").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() == $"Bearer {key}" ? await next(context) : Results.Json(new { error = "bad_token" }, statusCode: 401));
        // Real-Debrid moves a torrent through states such as waiting_files_selection and queued;
        // here the status is only downloaded or downloading, and before any selection every file
        // counts as selected.
        object RdTorrent(HttpRequest r, Added t) => new
        {
            id = t.Id.ToString(), filename = t.Name, hash = t.Hash, bytes = Files(t).Sum(f => Size(t, f)),
            status = Downloaded(t) ? "downloaded" : "downloading",
            links = Files(t).Select((f, i) => (f, i: i + 1)).Where(c => t.Selected == null || t.Selected.Contains(c.i)).Select(c => $"{Base(r)}/rd/d/{t.Id}/{c.i}"),
            files = Files(t).Select((f, i) => new { id = i + 1, path = "/" + f, bytes = Size(t, f), selected = t.Selected == null || t.Selected.Contains(i + 1) ? 1 : 0 }),
        };
        // Real-Debrid returns the token owner's account; this stub gives one fixed premium account
        // for any accepted token.
        rd.MapGet("/user", () => new { id = 1, username = "tk", email = "tk@localhost", type = "premium" });
        rd.MapGet("/torrents", (HttpRequest r) => lists["rd"].Select(t => RdTorrent(r, t)));
        rd.MapGet("/torrents/info/{id}", (HttpRequest r, string id) => Find("rd", id) is Added t ? Results.Json(RdTorrent(r, t)) : Results.Json(new { error = "unknown_ressource" }, statusCode: 404));
        // addMagnet takes a magnet only, as the service does.
        rd.MapPost("/torrents/addMagnet", async (HttpRequest r) => (string)(await r.ReadFormAsync())["magnet"] is var magnet && MagnetLink.TryParse(magnet, out _) && Resolve(magnet) is { } found
            ? Results.Json(new { id = Add("rd", found).Id.ToString(), uri = "" }, statusCode: 201) : Results.Json(new { error = "magnet_conversion" }, statusCode: 400));
        rd.MapPut("/torrents/addTorrent", async (HttpRequest r) =>
        {
            var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            return Resolve(null, body.ToArray()) is { } found ? Results.Json(new { id = Add("rd", found).Id.ToString(), uri = "" }, statusCode: 201) : Results.Json(new { error = "wrong_parameter" }, statusCode: 400);
        });
        rd.MapPost("/torrents/selectFiles/{id}", async (HttpRequest r, string id) =>
        {
            if (Find("rd", id) is not Added t) return Results.NotFound();
            // Real-Debrid also accepts "all" for files; here only comma-separated numbers parse.
            t.Selected = ((string)(await r.ReadFormAsync())["files"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
            return Results.NoContent();
        });
        rd.MapDelete("/torrents/delete/{id}", (string id) => lists["rd"].RemoveAll(c => c.Id.ToString() == id) > 0 ? Results.NoContent() : Results.NotFound());
        rd.MapPost("/unrestrict/link", async (HttpRequest r) =>
        {
            var parts = new Uri(((string)(await r.ReadFormAsync())["link"]) ?? "").AbsolutePath.Split('/');
            if (parts.Length != 5 || Find("rd", parts[3]) is not Added t || !int.TryParse(parts[4], out var i) || i < 1 || i > Files(t).Length)
                return Results.Json(new { error = "unavailable_file" }, statusCode: 503);
            var file = Files(t)[i - 1];
            var download = new { id = $"{t.Id}-{i}", filename = Path.GetFileName(file), filesize = Size(t, file), link = $"{Base(r)}/rd/d/{t.Id}/{i}", download = Direct(r, t, file) };
            lock (downloads) downloads.Add(download);
            return Results.Json(download);
        });
        // Real-Debrid pages this list with offset, page and limit; here those are ignored and
        // every link unrestricted since start is returned.
        rd.MapGet("/downloads", () => downloads.ToArray());
        // The real token endpoint also takes client_id, client_secret and grant_type; here only
        // code is compared, and the access token given is always the API key.
        app.MapPost("/rd/oauth/v2/token", async (HttpRequest r) => (await r.ReadFormAsync())["code"] == (app.Configuration["RealDebridRefreshToken"] ?? "rdrefresh")
            ? Results.Json(new { access_token = key, expires_in = 3600 }) : Results.Json(new { error = "invalid_grant" }, statusCode: 400));

        // Premiumize: apikey in the query, {"status": "success"|"error", ...} bodies.
        var pm = app.MapGroup("/pm/api").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Query["apikey"] == key ? await next(context) : Results.Json(new { status = "error", message = "Not logged in." }));
        IResult PmError(string message) => Results.Json(new { status = "error", message });
        object PmItem(HttpRequest r, Added t, string file) => new
        {
            id = $"i{t.Id}/{file}", name = Path.GetFileName(file), path = $"{t.Name}/{file}", type = "file", size = Size(t, file), link = Direct(r, t, file),
        };
        // premium_until is fixed here; Premiumize returns the account's own expiry.
        pm.MapGet("/account/info", () => new { status = "success", customer_id = "1", premium_until = 4102444800 });
        pm.MapGet("/transfer/list", () => new
        {
            status = "success",
            transfers = lists["pm"].Select(t => new { id = t.Id.ToString(), name = t.Name, status = Downloaded(t) ? "finished" : "running", file_id = (string)null, folder_id = Downloaded(t) ? $"f{t.Id}" : null }),
        });
        pm.MapPost("/transfer/create", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            var bytes = file == null ? null : new BinaryReader(file.OpenReadStream()).ReadBytes((int)file.Length);
            return Resolve(form["src"], bytes) is { } found ? Results.Json(new { status = "success", id = Add("pm", found).Id.ToString(), name = found.Name, type = "torrent" }) : PmError("Invalid source.");
        });
        pm.MapPost("/transfer/directdl", async (HttpRequest r) =>
        {
            var found = Resolve((await r.ReadFormAsync())["src"]);
            var t = found == null ? null : new Added { Name = found.Value.Name };
            return t != null && Downloaded(t)
                ? Results.Json(new { status = "success", content = Files(t).Select(f => new { path = $"{t.Name}/{f}", size = Size(t, f), link = Direct(r, t, f) }) })
                : PmError("Not cached.");
        });
        pm.MapPost("/transfer/delete", async (HttpRequest r) =>
        {
            var id = (string)(await r.ReadFormAsync())["id"];
            return lists["pm"].RemoveAll(c => c.Id.ToString() == id) > 0 ? Results.Json(new { status = "success" }) : PmError("Unknown transfer.");
        });
        pm.MapGet("/item/listall", (HttpRequest r) => new { status = "success", files = lists["pm"].SelectMany(t => Files(t).Select(f => PmItem(r, t, f))) });
        pm.MapGet("/item/details", (HttpRequest r, string id) =>
        {
            var parts = (id ?? "").TrimStart('i').Split('/', 2);
            return Find("pm", parts[0]) is Added t && parts.Length == 2 && Files(t).Contains(parts[1]) ? Results.Json(PmItem(r, t, parts[1])) : PmError("Unknown item.");
        });
        pm.MapGet("/folder/list", (HttpRequest r, string id) =>
        {
            var parts = (id ?? "").TrimStart('f').Split('/', 2);
            if (Find("pm", parts[0]) is not Added t || !Downloaded(t)) return PmError("Unknown folder.");
            var sub = parts.Length > 1 ? parts[1] : "";
            var dir = Path.Combine(Folder(t), sub);
            return Results.Json(new
            {
                status = "success",
                content = Directory.GetDirectories(dir).Order().Select(d => (object)new { id = $"f{t.Id}/{Path.GetRelativePath(Folder(t), d)}", name = Path.GetFileName(d), type = "folder" })
                    .Concat(Directory.GetFiles(dir).Order().Select(f => PmItem(r, t, Path.GetRelativePath(Folder(t), f).Replace('\\', '/')))),
            });
        });

        // AllDebrid: agent and apikey in the query, {"status": ..., "data": ...} bodies.
        var ad = app.MapGroup("/ad/v4").AddEndpointFilter(async (context, next) => context.HttpContext.Request.Query["apikey"] == key ? await next(context)
            : Results.Json(new { status = "error", error = new { code = "AUTH_BAD_APIKEY", message = "The auth apikey is invalid" } }));
        IResult AdData(object data) => Results.Json(new { status = "success", data });
        // AllDebrid gives each failure its own error code; this stub gives MAGNET_INVALID_URI for
        // every error, including link and delete errors.
        IResult AdError(string message) => Results.Json(new { status = "error", error = new { code = "MAGNET_INVALID_URI", message } });
        object AdUpload((string Name, string Hash) found)
        {
            var t = Add("ad", found);
            return new { id = t.Id, name = t.Name, hash = t.Hash, ready = Downloaded(t) };
        }
        // A fixed premium user for any accepted key, where AllDebrid returns the key owner's
        // account.
        ad.MapGet("/user", () => AdData(new { user = new { username = "tk", isPremium = true } }));
        ad.MapGet("/magnet/upload", (HttpRequest r) => Resolve(r.Query["magnets[]"]) is { } found ? AdData(new { magnets = new[] { AdUpload(found) } }) : AdError("Invalid magnet."));
        ad.MapPost("/magnet/upload/file", async (HttpRequest r) =>
        {
            var file = (await r.ReadFormAsync()).Files.FirstOrDefault();
            var bytes = file == null ? null : new BinaryReader(file.OpenReadStream()).ReadBytes((int)file.Length);
            return bytes != null && Resolve(null, bytes) is { } found ? AdData(new { files = new[] { AdUpload(found) } }) : AdError("Invalid torrent.");
        });
        ad.MapGet("/magnet/status", (HttpRequest r) => AdData(new
        {
            magnets = lists["ad"].Select(t => new
            {
                id = t.Id, filename = t.Name, size = Files(t).Sum(f => Size(t, f)), status = Downloaded(t) ? "Ready" : "Downloading",
                links = Files(t).Select((f, i) => new { link = $"{Base(r)}/ad/l/{t.Id}/{i + 1}", filename = Path.GetFileName(f), size = Size(t, f) }),
            }),
        }));
        ad.MapGet("/link/unlock", (HttpRequest r, string link) =>
        {
            var parts = new Uri(link ?? "").AbsolutePath.Split('/');
            return parts.Length == 5 && Find("ad", parts[3]) is Added t && int.TryParse(parts[4], out var i) && i >= 1 && i <= Files(t).Length
                ? AdData(new { link = Direct(r, t, Files(t)[i - 1]), filename = Path.GetFileName(Files(t)[i - 1]), filesize = Size(t, Files(t)[i - 1]) })
                : AdError("Link unavailable.");
        });
        ad.MapGet("/magnet/delete", (string id) => lists["ad"].RemoveAll(c => c.Id.ToString() == id) > 0 ? AdData(new { message = "Magnet was successfully deleted" }) : AdError("Unknown magnet."));
    }
}
