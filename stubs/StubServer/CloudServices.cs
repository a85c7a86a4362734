// Stand-ins of a cloud drive's sign-in and Graph drive endpoints (under /od: a refresh-token grant
// for one known client, then the drive's items over the data folder's onedrive/), and of a NAS web
// API (/webapi/...: info, login with user and password, logout, the top folders of the data folder
// as shares, and Download Station tasks, which it records).
using System.Collections.Concurrent;

namespace Stubs;

public static class CloudServices
{
    public static void Map(WebApplication app, string data)
    {
        var config = app.Configuration;
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        var drive = Path.Combine(data, "onedrive");
        var tokens = new ConcurrentDictionary<string, bool>();
        app.MapPost("/od/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (form["client_id"] != (config["OneDriveClientId"] ?? "odclient") || form["client_secret"] != (config["OneDriveClientSecret"] ?? "odsecret")
                || form["refresh_token"] != (config["OneDriveRefreshToken"] ?? "odrefresh") || form["grant_type"] != "refresh_token")
                return Results.Json(new { error = "invalid_grant", error_description = "The refresh token or client is unknown." }, statusCode: 400);
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            return Results.Json(new { access_token = token, refresh_token = form["refresh_token"].ToString(), expires_in = 3600 });
        });
        // /me/drive/root, root/children, root:/a/b: and root:/a/b:/children
        app.MapGet("/od/graph/v1.0/me/drive/{**rest}", (HttpRequest r, string rest) =>
        {
            if (!tokens.ContainsKey(r.Headers.Authorization.ToString().Replace("Bearer ", ""))) return Results.Json(new { error = new { code = "InvalidAuthenticationToken" } }, statusCode: 401);
            var children = rest.EndsWith("/children");
            var itemPath = (children ? rest[..^"/children".Length] : rest).TrimEnd(':');
            var relative = itemPath == "root" ? "" : itemPath.StartsWith("root:/") ? itemPath["root:/".Length..].Trim('/') : null;
            var full = relative == null ? null : Path.GetFullPath(Path.Combine(drive, relative));
            if (full == null || !full.StartsWith(drive) || !File.Exists(full) && !Directory.Exists(full)) return Results.Json(new { error = new { code = "itemNotFound" } }, statusCode: 404);
            // All children come back in one answer with no @odata.nextLink, whereas Graph splits
            // long child lists into pages.
            object Item(string path) => Directory.Exists(path)
                ? new Dictionary<string, object> { ["name"] = Path.GetFileName(path), ["folder"] = new { childCount = Directory.GetFileSystemEntries(path).Length } }
                : new Dictionary<string, object>
                {
                    ["name"] = Path.GetFileName(path), ["size"] = new FileInfo(path).Length, ["file"] = new { },
                    ["@microsoft.graph.downloadUrl"] = $"{Base(r)}/files/onedrive/{string.Join("/", Path.GetRelativePath(drive, path).Split('/').Select(Uri.EscapeDataString))}",
                };
            return children ? Results.Json(new { value = Directory.GetFileSystemEntries(full).Order().Select(Item) }) : Results.Json(Item(full));
        });

        var sessions = new ConcurrentDictionary<string, bool>();
        var tasks = new ConcurrentQueue<object>();
        app.MapGet("/webapi/{**cgi}", (HttpRequest r, string cgi) =>
        {
            var q = r.Query;
            IResult Ok(object value = null) => Results.Json(new { success = true, data = value });
            IResult Error(int code) => Results.Json(new { success = false, error = new { code } });
            // The info answer names only the auth API and ignores which APIs the query asks for,
            // whereas a NAS describes every API it offers.
            if ((string)q["api"] == "SYNO.API.Info") return Ok(new Dictionary<string, object> { ["SYNO.API.Auth"] = new { path = "auth.cgi", maxVersion = 7 } });
            if ((string)q["api"] == "SYNO.API.Auth" && (string)q["method"] == "login")
            {
                if (q["account"] != (config["SynologyUser"] ?? "tk") || q["passwd"] != (config["SynologyPassword"] ?? "tkpass")) return Error(400);
                var sid = Guid.NewGuid().ToString("N");
                sessions[sid] = true;
                return Ok(new { sid });
            }
            if (!sessions.ContainsKey(q["_sid"].ToString())) return Error(119);
            return ((string)q["api"], (string)q["method"]) switch
            {
                ("SYNO.API.Auth", "logout") => Ok(sessions.TryRemove(q["_sid"].ToString(), out _)),
                ("SYNO.FileStation.List", "list_share") => Ok(new { shares = Directory.GetDirectories(data).Order().Select(c => new { name = Path.GetFileName(c), path = "/" + Path.GetFileName(c) }) }),
                ("SYNO.DownloadStation.Task", "create") => Ok(Record(tasks, q["uri"], q["destination"])),
                ("SYNO.DownloadStation.Task", "list") => Ok(new { tasks = tasks.ToArray() }),
                _ => Error(103),
            };
        });
    }

    static object Record(ConcurrentQueue<object> tasks, string uri, string destination)
    {
        var id = $"dbid_{tasks.Count + 1}";
        tasks.Enqueue(new { id, title = Path.GetFileName(new Uri(uri).AbsolutePath), uri, destination, status = "waiting" });
        return new { task_id = new[] { id } };
    }
}
