/*
 * Checks the SFTP and WebDAV handlers on ports 2222 and 8088, which serve the Share folder. The
 * static constructor fills that folder once before first use with a Movies subfolder, a top-level
 * file and a dot-file. The tests then check that connection tests save RuntimeType or FullUrl only
 * for the right password, and that files list and read back.
 */
using System.Text;

namespace Toolkit14.Tests;

/// <summary>
/// Against the real servers that .ci/hosts starts over its share folder.
/// </summary>
[Collection("stub")]
public class ShareTests
{
    /// <summary>
    /// The folder sits under TOOLKIT14_HOSTS, or under /tmp/toolkit14-hosts when that is unset;
    /// CloudTests expects aria2 downloads in a sibling aria2 folder.
    /// </summary>
    public static readonly string Share = Path.Combine(Environment.GetEnvironmentVariable("TOOLKIT14_HOSTS") ?? "/tmp/toolkit14-hosts", "share");

    static ShareTests()
    {
        Directory.CreateDirectory(Path.Combine(Share, "Movies"));
        File.WriteAllText(Path.Combine(Share, "Movies", "m.mkv"), "share movie bytes");
        File.WriteAllText(Path.Combine(Share, "top.txt"), "top file");
        // .secret is written so that the SFTP listing can show dot-files are hidden.
        File.WriteAllText(Path.Combine(Share, ".secret"), "hidden");
        // Samba shows a file's Archive attribute from its owner-execute bit; these files have none.
        foreach (var file in Directory.GetFiles(Share, "*", SearchOption.AllDirectories))
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) & ~UnixFileMode.UserExecute);
    }

    static Dictionary<string, string> Sftp(string password = "tkpass") =>
        new() { ["HostName"] = "127.0.0.1", ["ServerPort"] = "2222", ["UserName"] = "tk", ["Password"] = password };

    [Fact]
    public async Task SftpTestSavesTheTypeOrReportsTheServersRefusal()
    {
        var settings = Sftp();
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSFTPConnection", settings)).First());
        Assert.Equal("SFTP", settings["RuntimeType"]);

        var wrong = Sftp("bad");
        // A wrong password reports the server's refusal after "Fail" and saves no RuntimeType.
        Assert.StartsWith("Fail Permission denied", (await ExampleHost.TestAsync("TestSFTPConnection", wrong)).Single());
        Assert.False(wrong.ContainsKey("RuntimeType"));
    }

    [Fact]
    public async Task SftpListsVisibleEntriesAndReadsAFile()
    {
        var (root, _) = await ExampleHost.BrowseAsync("SFTP", "", Sftp());
        Assert.Contains("Movies", (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        var names = (await root.GetFilesAsync()).Select(c => c.Name).ToArray();
        Assert.Contains("top.txt", names);
        Assert.DoesNotContain(".secret", names);

        var (_, movie) = await ExampleHost.BrowseAsync("SFTP", "Movies/m.mkv", Sftp());
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));
    }

    [Fact]
    public async Task WebDavTestSavesTheFullUrlOnlyWithTheRightCredentials()
    {
        var settings = new Dictionary<string, string> { ["ServerUrl"] = "127.0.0.1", ["ServerPort"] = "8088", ["Path"] = "/Movies", ["UserName"] = "tk", ["Password"] = "tkpass" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestWebDAVConnection", settings)).Single());
        Assert.Equal("http://127.0.0.1:8088/Movies", settings["FullUrl"]);

        // The same dictionary is reused, so the failed test must overwrite the saved FullUrl with
        // null; the indexer below would throw if the key were gone.
        settings["Password"] = "bad";
        Assert.StartsWith("Fail", (await ExampleHost.TestAsync("TestWebDAVConnection", settings)).Single());
        Assert.Null(settings["FullUrl"]);
    }

    [Fact]
    public async Task WebDavBrowsesReadsAndPlays()
    {
        var pairs = new Dictionary<string, string> { ["FullUrl"] = "http://127.0.0.1:8088/", ["UserName"] = "tk", ["Password"] = "tkpass" };
        var (root, _) = await ExampleHost.BrowseAsync("WebDAV", "", pairs);
        Assert.Contains("Movies", (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Contains("top.txt", (await root.GetFilesAsync()).Select(c => c.Name));

        var (_, movie) = await ExampleHost.BrowseAsync("WebDAV", "Movies/m.mkv", pairs);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));

        var played = await ExampleHost.PlayAsync("WebDAV", "http://127.0.0.1:8088/Movies/m.mkv", pairs);
        // 17 is the byte length of "share movie bytes".
        Assert.Equal(17UL, played.Size);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(played)));
        // A URL ending at a folder gives no stream.
        Assert.Null(await ExampleHost.PlayAsync("WebDAV", "http://127.0.0.1:8088/Movies/", pairs));
    }
}
