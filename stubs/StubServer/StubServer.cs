// Stand-in server for the remote services that can't be had on this machine. This file starts it
// and serves the data folder's files, web listing pages, a search indexer's results API, a media
// server's REST API and the companion file server; SpmsServer, DebridServices, CloudServices and
// AppServices add the rest. It is no copy of any of them: it answers the requests this library
// makes, computed from the files of the data folder it is given (--data DIR) and from its own state.
// Start: dotnet run --project stubs/StubServer -- --urls http://127.0.0.1:5080 --data DIR [--JackettApiKey KEY]
//        [--SpmsPort 3320] [--DebridApiKey dk] [--JellyfinUser tk --JellyfinPassword tkpass --JellyfinApiKey jfkey]
using System.Globalization;
using System.Net;
using System.Text;

namespace Stubs;

public static class StubServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Property names as the services spell them, not camel-cased.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var data = Path.GetFullPath(app.Configuration["data"] ?? "data");
        string Local(string path) => Path.GetFullPath(Path.Combine(data, path ?? ""));
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        // Every file of the data folder, as plain bytes.
        app.MapGet("/files/{**path}", (string path) =>
            File.Exists(Local(path)) ? Results.File(Local(path), "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());

        // Directory listing pages: rows of class "directory" and "file", each with a "name" link
        // (relative, as listings give them) and a "length" cell (with thousands separators).
        app.MapGet("/list/{**path}", (string path) =>
        {
            var dir = Local(path);
            if (!Directory.Exists(dir)) return Results.NotFound();
            var rel = Path.GetRelativePath(data, dir).Replace('\\', '/').TrimEnd('.');
            var prefix = rel.Length > 0 ? rel.TrimEnd('/') + "/" : "";
            var html = new StringBuilder("<html><body>");
            foreach (var d in Directory.GetDirectories(dir).Order())
                html.Append($"<div class=\"directory\"><a class=\"name\" href=\"{Path.GetFileName(d)}/\">{WebUtility.HtmlEncode(Path.GetFileName(d))}/</a></div>");
            foreach (var f in Directory.GetFiles(dir).Order())
                html.Append($"<div class=\"file\"><a class=\"name\" href=\"/files/{prefix}{Path.GetFileName(f)}\">{WebUtility.HtmlEncode(Path.GetFileName(f))}</a><span class=\"length\">{new FileInfo(f).Length.ToString("N0", CultureInfo.InvariantCulture)}</span></div>");
            return Results.Content(html.Append("</body></html>").ToString(), "text/html");
        });

        // Indexer search results: the files under jackett/ matching Query, the api key checked.
        app.MapGet("/api/v2.0/indexers/all/results", (HttpRequest r, string apikey, string Query) =>
        {
            if (apikey != app.Configuration["JackettApiKey"]) return Results.Unauthorized();
            var dir = Local("jackett");
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir) : [];
            return Results.Json(new
            {
                Results = files.Where(f => string.IsNullOrEmpty(Query) || Path.GetFileName(f).Contains(Query, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new { Title = Path.GetFileName(f), Size = new FileInfo(f).Length, Link = $"{Base(r)}/files/jackett/{Path.GetFileName(f)}" }),
            });
        });

        MapMediaServer(app, Local("jellyfin"));
        DebridServices.Map(app, data);
        CloudServices.Map(app, data);
        AppServices.Map(app, data);
        if (int.TryParse(app.Configuration["SpmsPort"], out var spmsPort))
        {
            SpmsServer.Start(data, spmsPort, app.Lifetime.ApplicationStopping);
        }

        // Companion file server: its version (spfs.version in the data folder, else 1.1.0.0), the top
        // folders of spfs/ as its configured folders, and a listing of any path below them.
        var spfs = Local("spfs");
        app.MapGet("/api/Version", () => File.Exists(Local("spfs.version")) ? File.ReadAllText(Local("spfs.version")).Trim() : "1.1.0.0");
        app.MapGet("/api/Folders", () => Results.Json(Directory.GetDirectories(spfs).Order().ToDictionary(c => "/" + Path.GetFileName(c), c => Path.GetFileName(c))));
        app.MapGet("/api/Files", (HttpRequest r, string path) =>
        {
            var dir = Path.GetFullPath(Path.Combine(spfs, (path ?? "").TrimStart('/')));
            if (!dir.StartsWith(spfs) || !Directory.Exists(dir)) return Results.NotFound();
            return Results.Json(Directory.GetFileSystemEntries(dir).Order().Select(c => new
            {
                name = Path.GetFileName(c),
                size = File.Exists(c) ? new FileInfo(c).Length : -1,
                downloadUrl = File.Exists(c) ? $"{Base(r)}/files/spfs/{Path.GetRelativePath(spfs, c).Replace('\\', '/')}" : null,
            }));
        });
        return app;
    }

    static string Id(string relative) => Convert.ToHexString(Encoding.UTF8.GetBytes(relative));
    static string FromId(string id) => Encoding.UTF8.GetString(Convert.FromHexString(id));

    /// <summary>
    /// A media server's REST API (Emby and Jellyfin speak the same): sign-in by name and password or
    /// the API key, the top folders of root as the user's views, folders' children, items by id, and
    /// each file's stream.
    /// </summary>
    static void MapMediaServer(WebApplication app, string root)
    {
        var config = app.Configuration;
        var tokens = new HashSet<string> { config["JellyfinApiKey"] ?? "jfkey" };
        const string userId = "u1";
        bool Authorized(HttpRequest r) => tokens.Contains(r.Headers["X-Emby-Token"].ToString()) || tokens.Contains(r.Query["api_key"].ToString());
        object Item(string path)
        {
            var relative = Path.GetRelativePath(root, path);
            var isFolder = Directory.Exists(path);
            return new { Id = Id(relative), Name = Path.GetFileName(path), IsFolder = isFolder, MediaSources = isFolder ? null : new[] { new { Size = new FileInfo(path).Length } } };
        }

        app.MapPost("/Users/AuthenticateByName", (LoginRequest login) =>
        {
            if (login?.Username != (config["JellyfinUser"] ?? "tk") || login.Pw != (config["JellyfinPassword"] ?? "tkpass")) return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens.Add(token);
            return Results.Json(new { AccessToken = token, User = new { Id = userId, Name = login.Username } });
        });
        app.MapGet("/Users", (HttpRequest r) => Authorized(r) ? Results.Json(new[] { new { Id = userId, Name = config["JellyfinUser"] ?? "tk" } }) : Results.Unauthorized());
        app.MapGet("/Users/{user}/Views", (HttpRequest r) => Authorized(r)
            ? Results.Json(new { Items = Directory.GetDirectories(root).Order().Select(Item) }) : Results.Unauthorized());
        app.MapGet("/Users/{user}/Items", (HttpRequest r, string ParentId, string Ids) =>
        {
            if (!Authorized(r)) return Results.Unauthorized();
            var paths = Ids != null ? Ids.Split(',').Select(c => Path.Combine(root, FromId(c))).Where(c => File.Exists(c) || Directory.Exists(c))
                : Directory.GetFileSystemEntries(Path.Combine(root, FromId(ParentId ?? ""))).Order();
            return Results.Json(new { Items = paths.Select(Item) });
        });
        app.MapGet("/Videos/{id}/stream", (HttpRequest r, string id) =>
            Authorized(r) && File.Exists(Path.Combine(root, FromId(id))) ? Results.File(Path.Combine(root, FromId(id)), "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());
    }

    record LoginRequest(string Username, string Pw);
}
