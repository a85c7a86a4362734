// Does the host app's part: creates every handler, registers their native handlers and
// categorizer accessors, and calls them through RuntimeConfigHandlerHelper.
//   test NAME k=v...             run a connection test; prints alerts and the settings after it
//   browse TYPE [Folder/Sub] k=v... list a folder, or read the file the path ends at
//   download TYPE LINK k=v...    hand a link to a download target
//   play TYPE URI k=v...         open a playback stream and read it
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using System.ComponentModel.Design;
using System.Text;
using System.Text.RegularExpressions;

public static class ExampleHost
{
    public static List<string> Alerts { get; } = new();
    public static NativeHandlerRuntimeConfigHandlerContext Context { get; private set; }
    public static ServiceContainer Container { get; } = new();

    /// <summary>
    /// Puts the stand-in NFS client in the container: each host name is a folder under root.
    /// </summary>
    public static void AddNfsClient(string root) =>
        Container.AddService(typeof(Func<Dictionary<string, string>, INFSClientWrapper>), (Func<Dictionary<string, string>, INFSClientWrapper>)(p => new Stubs.StandInNFSClient(Path.Combine(root, p.GetValueOrDefault("HostName") ?? ""))));

    public static NativeHandlerRuntimeConfigHandlerContext Init()
    {
        if (Context != null) return Context;
        var handlers = ReflectiveEnumerator.CreateEnumerableOfTypeInstance<IRuntimeConfigHandler>().ToArray();
        RuntimeConfigHandlerHelper.GetAllHandlers = () => handlers;
        Context = new NativeHandlerRuntimeConfigHandlerContext
        {
            AlertCallback = Alerts.Add,
            TranslatableCallback = t => t.DisplayName ?? t.Key,
            Container = Container,
        };
        foreach (var handler in handlers)
        {
            handler.InitDelegateMediaCategorizer();
            handler.InitNativeHandler(Context);
        }
        return Context;
    }

    /// <summary>Runs a native handler on the settings, which it may write to; returns the alerts.</summary>
    public static async Task<List<string>> TestAsync(string name, Dictionary<string, string> settings)
    {
        Alerts.Clear();
        await Init().NativeHandlers[name](new SetttingsGroupEventArgs { RuntimeSettings = settings, Indicator = new ConsoleIndicator() });
        return Alerts.ToList();
    }

    /// <summary>The folder at path under the root (null when a step is missing), and the file the path ends at, if any.</summary>
    public static async Task<(IPlayListFolder, INamedRandomAccessStream)> BrowseAsync(string type, string path, Dictionary<string, string> pairs)
    {
        Init();
        var folder = new PlayListFolderRuntimeConfigHandlerContext { Pairs = pairs, Container = Container }.CreateRootFolder(type);
        foreach (var name in (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (folder == null) break;
            var sub = (await folder.GetPlaylistSubFoldersAsync())?.FirstOrDefault(c => c.Name == name);
            if (sub == null) return (folder, (await folder.GetFilesAsync())?.FirstOrDefault(c => c.Name == name));
            folder = sub;
        }
        return (folder, null);
    }

    public static Task<string> DownloadAsync(string type, DebridDownloadConfig link, Dictionary<string, string> pairs)
    {
        Init();
        return new DownloadRuntimeConfigHandlerContext { Pairs = pairs, Container = Container, Link = link }.DownloadAsync(type);
    }

    public static Task<INamedRandomAccessStream> PlayAsync(string type, string uri, Dictionary<string, string> pairs)
    {
        Init();
        pairs.TryGetValue("Key", out var key);
        var parsed = new Uri(uri);
        return new CreateStreamRuntimeConfigHandlerContext
        {
            Pairs = pairs,
            Container = Container,
            Entry = new() { Uri = uri },
            Parsed = parsed,
            TheFile = new() { Key = key, Size = ulong.TryParse(pairs.GetValueOrDefault("Size"), out var size) ? size : 0, FileName = Uri.UnescapeDataString(parsed.Segments.Last()) },
        }.CreatePlaybackStreamAsync(type);
    }

    public static async Task<byte[]> ReadAllAsync(INamedRandomAccessStream file)
    {
        using var stream = (await file.OpenReadAsync()).Stream;
        var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
    }

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: test NAME k=v... | browse TYPE [Folder/Sub] k=v... | download TYPE LINK k=v... | play TYPE URI k=v...");
            return 2;
        }
        if (Environment.GetEnvironmentVariable("TOOLKIT14_NFS") is string nfs) AddNfsClient(nfs);
        var positional = args.Skip(1).TakeWhile(a => !Regex.IsMatch(a, "^[A-Za-z_][A-Za-z0-9_]*=")).ToArray();
        var pairs = args.Skip(1 + positional.Length).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
        switch (args[0])
        {
            case "test":
                foreach (var alert in await TestAsync(args[1], pairs)) Console.WriteLine($"alert: {alert}");
                foreach (var pair in pairs) Console.WriteLine($"{pair.Key}={pair.Value}");
                break;
            case "browse":
                var (folder, file) = await BrowseAsync(args[1], positional.ElementAtOrDefault(1), pairs);
                if (folder == null) { Console.WriteLine("no root folder"); return 1; }
                if (file != null) { await PrintAsync(file); break; }
                foreach (var sub in await folder.GetPlaylistSubFoldersAsync() ?? []) Console.WriteLine($"[folder] {sub.Name}");
                foreach (var f in await folder.GetFilesAsync() ?? []) Console.WriteLine($"[file] {f.Name} ({f.Size})");
                break;
            case "download":
                Console.WriteLine(await DownloadAsync(args[1], new DebridDownloadConfig
                {
                    Link = positional.ElementAtOrDefault(1),
                    KeepInstantOnly = pairs.GetValueOrDefault("KeepInstantOnly") == "True",
                    FullSeason = pairs.GetValueOrDefault("FullSeason") == "True",
                    Season = int.TryParse(pairs.GetValueOrDefault("Season"), out var s) ? s : 0,
                    Episode = int.TryParse(pairs.GetValueOrDefault("Episode"), out var e) ? e : 0,
                }, pairs) ?? "(null)");
                break;
            case "play":
                var stream = await PlayAsync(args[1], positional.ElementAtOrDefault(1), pairs);
                if (stream == null) { Console.WriteLine("no stream"); return 1; }
                await PrintAsync(stream);
                break;
            default:
                Console.WriteLine($"unknown verb {args[0]}");
                return 2;
        }
        return 0;
    }

    static async Task PrintAsync(INamedRandomAccessStream file)
    {
        var bytes = await ReadAllAsync(file);
        Console.WriteLine($"{file.Name}: read {bytes.Length} bytes");
        Console.WriteLine(Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 400)));
    }

    class ConsoleIndicator : IIndicator
    {
        public void Start() { }
        public void Stop() { }
    }
}
