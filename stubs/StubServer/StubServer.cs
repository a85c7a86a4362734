// Stand-in server for the remote services that can't be had on this machine (a search indexer's
// results API, web listing pages, and the services later issues add). It is no copy of any of
// them: it answers the requests this library makes, computed from the files of the data folder
// it is given (--data DIR) and from its own state.
// Start: dotnet run --project stubs/StubServer -- --urls http://127.0.0.1:5080 --data DIR [--JackettApiKey KEY]
using System.Net;
using System.Text;

namespace Stubs;

public static class StubServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = Path.GetFullPath(app.Configuration["data"] ?? "data");
        string Local(string path) => Path.GetFullPath(Path.Combine(data, path ?? ""));
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        // Every file of the data folder, as plain bytes.
        app.MapGet("/files/{**path}", (string path) =>
            File.Exists(Local(path)) ? Results.File(Local(path), "application/octet-stream", enableRangeProcessing: true) : Results.NotFound());

        // Directory listing pages: rows of class "directory" and "file", each with a "name" link and
        // a "length" cell.
        app.MapGet("/list/{**path}", (HttpRequest r, string path) =>
        {
            var dir = Local(path);
            if (!Directory.Exists(dir)) return Results.NotFound();
            var rel = Path.GetRelativePath(data, dir).Replace('\\', '/').TrimEnd('.');
            var prefix = rel.Length > 0 ? rel.TrimEnd('/') + "/" : "";
            var html = new StringBuilder("<html><body>");
            foreach (var d in Directory.GetDirectories(dir).Order())
                html.Append($"<div class=\"directory\"><a class=\"name\" href=\"{Base(r)}/list/{prefix}{Path.GetFileName(d)}/\">{WebUtility.HtmlEncode(Path.GetFileName(d))}/</a></div>");
            foreach (var f in Directory.GetFiles(dir).Order())
                html.Append($"<div class=\"file\"><a class=\"name\" href=\"{Base(r)}/files/{prefix}{Path.GetFileName(f)}\">{WebUtility.HtmlEncode(Path.GetFileName(f))}</a><span class=\"length\">{new FileInfo(f).Length}</span></div>");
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

        return app;
    }
}
