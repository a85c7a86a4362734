// Stand-in media server speaking this project's own TCP protocol (one JSON request line, one JSON
// answer line) over the spms/ folder of the data folder: info (Version from spms.version, else 2),
// the files and folders of a path, and ranges of a file. Started by the stub server with --SpmsPort.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public static class SpmsServer
{
    public static void Start(string data, int port, CancellationToken stop)
    {
        var root = Path.Combine(data, "spms");
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        stop.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => ServeAsync(client, data, root));
            }
        });
    }

    static async Task ServeAsync(TcpClient client, string data, string root)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        while (await reader.ReadLineAsync() is string line)
        {
            var request = JsonNode.Parse(line);
            var relative = ((string)request["path"] ?? "").Replace('\\', '/').Trim('/');
            var path = Path.GetFullPath(Path.Combine(root, relative));
            object answer = (string)request["op"] switch
            {
                "info" => new { Version = int.Parse(File.Exists(Path.Combine(data, "spms.version")) ? File.ReadAllText(Path.Combine(data, "spms.version")) : "2") },
                "files" => Directory.GetFiles(path).Order().Select(c => new { Name = Path.GetFileName(c), FullName = Path.GetRelativePath(root, c).Replace('\\', '/'), Size = new FileInfo(c).Length }),
                "folders" => Directory.GetDirectories(path).Order().Select(c => new { Name = Path.GetFileName(c), FullName = Path.GetRelativePath(root, c).Replace('\\', '/') }),
                "read" => Read(path, (long)request["offset"], (int)request["count"]),
                _ => new { Error = "unknown op" },
            };
            await writer.WriteLineAsync(JsonSerializer.Serialize(answer));
        }
    }

    static object Read(string path, long offset, int count)
    {
        using var file = File.OpenRead(path);
        file.Position = Math.Min(offset, file.Length);
        var buffer = new byte[Math.Max(0, Math.Min(count, file.Length - file.Position))];
        file.ReadExactly(buffer);
        return new { file.Length, Data = Convert.ToBase64String(buffer) };
    }
}
