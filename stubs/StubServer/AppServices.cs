// Stand-ins of the app's own back ends: a telemetry ingestion endpoint (/v2/track and /v2.1/track,
// gzip or plain, what arrived read back at /ai/received), a message queue (/queue, read back at
// /queue/received) and the subscription backend (/api/Subscription/CanPurchase: True for the user
// ids listed in the data folder's subscription.users, else False).
using System.Collections.Concurrent;
using System.IO.Compression;

namespace Stubs;

public static class AppServices
{
    public static void Map(WebApplication app, string data)
    {
        var telemetry = new ConcurrentQueue<string>();
        var messages = new ConcurrentQueue<object>();

        async Task<IResult> Track(HttpRequest r)
        {
            var body = r.Headers.ContentEncoding.ToString().Contains("gzip") ? new GZipStream(r.Body, CompressionMode.Decompress) : r.Body;
            var lines = (await new StreamReader(body).ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines) telemetry.Enqueue(line);
            return Results.Json(new { itemsReceived = lines.Length, itemsAccepted = lines.Length, errors = Array.Empty<object>() });
        }
        app.MapPost("/v2/track", Track);
        app.MapPost("/v2.1/track", Track);
        app.MapGet("/ai/received", () => telemetry.ToArray());

        app.MapPost("/queue", async (HttpRequest r, string queue) =>
        {
            messages.Enqueue(new { queue, body = await new StreamReader(r.Body).ReadToEndAsync() });
            return Results.Ok();
        });
        app.MapGet("/queue/received", () => messages.ToArray());

        app.MapGet("/api/Subscription/CanPurchase", (string userId, int type) =>
        {
            var users = Path.Combine(data, "subscription.users");
            return (File.Exists(users) && File.ReadAllLines(users).Any(c => c.Trim() == userId)).ToString();
        });
    }
}
