using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace Toolkit14.Tests;

/// <summary>
/// Makes a data folder of small files and serves it with the stand-in server on a free port.
/// </summary>
public sealed class StubFixture : IDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("toolkit14-").FullName;
    public int Port { get; } = FreePort();
    public string Url => $"http://127.0.0.1:{Port}";
    public int SpmsPort { get; } = FreePort();
    readonly WebApplication app;

    public StubFixture()
    {
        Write("media/Movies/a.mkv", "hello movie");
        Write("media/readme.txt", "readme text");
        // Write only makes folders that hold a file.
        Directory.CreateDirectory(Path.Combine(Data, "empty"));
        Write("jackett/Show.S01E02.mkv", "x");
        app = Stubs.StubServer.Create(["--urls", Url, "--data", Data, "--JackettApiKey", "jk", "--SpmsPort", SpmsPort.ToString(), "--Logging:LogLevel:Default", "Warning"]);
        app.StartAsync().GetAwaiter().GetResult();
    }

    public string Write(string path, string text)
    {
        var full = Path.Combine(Data, path);
        // WriteAllText makes no folders, so the parent folders are created first.
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return full;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener releases it for the
        // server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // The server stops before the data it serves is deleted.
        app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Data, true);
    }
}

/// <summary>
/// Test classes in this collection share one fixture and one server.
/// </summary>
[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubFixture> { }
