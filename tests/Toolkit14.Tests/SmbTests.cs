using dalnefen.ScorpioPlayer.Core;
using System.Text;

namespace Toolkit14.Tests;

/// <summary>
/// Against the real Samba that .ci/hosts starts, sharing ShareTests.Share as "share".
/// </summary>
[Collection("stub")]
public class SmbTests
{
    static Dictionary<string, string> Smb2(string password = "tkpass") =>
        new() { ["HostName"] = "127.0.0.1", ["UserName"] = "tk", ["Password"] = password };

    static readonly Dictionary<string, string> Cifs = new() { ["FullUrl"] = "smb://tk:tkpass@127.0.0.1/share/" };

    static SmbTests() => _ = ShareTests.Share;

    [Fact]
    public async Task Smb2TestSucceedsOrNamesTheLogonFailure()
    {
        var settings = Smb2();
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSMB2Connection", settings)).Single());
        Assert.Equal("SMB2", settings["RuntimeType"]);
        Assert.Equal("STATUS_LOGON_FAILURE", (await ExampleHost.TestAsync("TestSMB2Connection", Smb2("bad"))).Single());
    }

    [Fact]
    public async Task Smb2ListsSharesFoldersAndFilesAndReadsWithSeek()
    {
        var (root, _) = await ExampleHost.BrowseAsync("SMB2", "", Smb2());
        Assert.Equal(["share"], (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        var (share, _) = await ExampleHost.BrowseAsync("SMB2", "share", Smb2());
        Assert.Contains("Movies", (await share.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Contains("top.txt", (await share.GetFilesAsync()).Select(c => c.Name));

        var (_, movie) = await ExampleHost.BrowseAsync("SMB2", "share/Movies/m.mkv", Smb2());
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));
        using var stream = (await movie.OpenReadAsync()).Stream;
        stream.Seek(-5, SeekOrigin.End);
        Assert.Equal("bytes", new StreamReader(stream).ReadToEnd());
    }

    [Fact]
    public async Task CifsTestSavesTheFullUrlThenBrowsesAndPlays()
    {
        var settings = new Dictionary<string, string>(Smb2()) { ["Path"] = "share" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSMBConnection", settings)).Single());
        Assert.Equal(Cifs["FullUrl"], settings["FullUrl"]);
        var wrong = new Dictionary<string, string>(Smb2("bad")) { ["Path"] = "share" };
        Assert.StartsWith("Fail STATUS_LOGON_FAILURE", (await ExampleHost.TestAsync("TestSMBConnection", wrong)).Single());
        Assert.False(wrong.ContainsKey("FullUrl"));
        var marks = new Dictionary<string, string> { ["HostName"] = "127.0.0.1", ["UserName"] = "tk2", ["Password"] = "p@ss:w/rd", ["Path"] = "share" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSMBConnection", marks)).Single());
        var (_, marked) = await ExampleHost.BrowseAsync("SMBCIFS", "Movies/m.mkv", marks);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(marked)));

        var (root, movie) = await ExampleHost.BrowseAsync("SMBCIFS", "Movies/m.mkv", Cifs);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));
        var (top, _) = await ExampleHost.BrowseAsync("SMBCIFS", "", Cifs);
        Assert.DoesNotContain(".secret", (await top.GetFilesAsync()).Select(c => c.Name));

        var played = await ExampleHost.PlayAsync("SMBCIFS", "smb://host/Movies/m.mkv", Cifs);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(played)));
    }

    [Fact]
    public async Task DynamicAccessorWrapsTheRegisteredSmbAccessors()
    {
        var settings = new Dictionary<string, string>(Smb2()) { ["DynamicType"] = "SMB2" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestDynamicAccesssorConnection", settings)).Single());
        Assert.Equal("DynamicAccesssor", settings["RuntimeType"]);
        Assert.StartsWith("Failed", (await ExampleHost.TestAsync("TestDynamicAccesssorConnection", Smb2())).Single());
        var refused = new Dictionary<string, string>(Smb2("bad")) { ["DynamicType"] = "SMB2" };
        Assert.Equal("SMB2 connection or login failed", (await ExampleHost.TestAsync("TestDynamicAccesssorConnection", refused)).Single());

        var (_, movie) = await ExampleHost.BrowseAsync("DynamicAccesssor", "share/Movies/m.mkv", settings);
        Assert.Equal("share movie bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));

        var (cifs, _) = await ExampleHost.BrowseAsync("DynamicAccesssor", "", new(Cifs) { ["DynamicType"] = "SMBCIFS" });
        Assert.Equal(["Movies"], (await cifs.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        var files = (await cifs.GetFilesAsync()).Select(c => c.Name).ToArray();
        Assert.Contains("top.txt", files);
        Assert.DoesNotContain(".secret", files);

        var (unknown, _) = await ExampleHost.BrowseAsync("DynamicAccesssor", "", new() { ["DynamicType"] = "NOSUCH" });
        Assert.Null(await unknown.GetFilesAsync());
    }
}
