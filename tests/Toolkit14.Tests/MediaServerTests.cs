/*
 * Checks the Emby, Jellyfin, SPFS and SPMS handlers against the fixture's servers, with SPMS on
 * its own SpmsPort. The connection tests build the server URL from host and port and save it as
 * FullUrl, or save RuntimeType for SPMS. They fail when the server reports a version the handler
 * does not accept. Browsing reads files by path, and playing reads them by URL or by a hex Key.
 * The version files written inside tests are deleted right after so that later tests are
 * unaffected.
 */
using System.Text;

namespace Toolkit14.Tests;

[Collection("stub")]
public class MediaServerTests
{
    readonly StubFixture stub;

    public MediaServerTests(StubFixture stub)
    {
        this.stub = stub;
        stub.Write("jellyfin/Movies/a.mkv", "jelly bytes");
        // The empty Sub folder, holding no file, must still be listed as a subfolder.
        Directory.CreateDirectory(Path.Combine(stub.Data, "jellyfin", "Movies", "Sub"));
        stub.Write("spfs/Music/Live/l.mp3", "live bytes");
        stub.Write("spfs/Music/s.mp3", "spfs bytes");
        stub.Write("spms/Movies/m.mkv", "spms movie bytes");
        // The root listing below shows only Movies, so this @eaDir folder is left out of SPMS
        // listings.
        Directory.CreateDirectory(Path.Combine(stub.Data, "spms", "@eaDir"));
        stub.Write("spms/top.mkv", "top");
    }

    static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    Dictionary<string, string> Server(string password = "tkpass") =>
        new() { ["ServerUrl"] = "127.0.0.1", ["ServerPort"] = stub.Port.ToString(), ["UserName"] = "tk", ["Password"] = password };

    [Theory]
    [InlineData("TestEMBYConnection", "EMBY")]
    [InlineData("ConnectJELLYFINConnection", "JELLYFIN")]
    public async Task MediaServerTestSavesTheFullUrlOnlyForTheRightPassword(string test, string type)
    {
        var settings = Server();
        Assert.StartsWith("Success", (await ExampleHost.TestAsync(test, settings)).Single());
        Assert.Equal((stub.Url, type), (settings["FullUrl"], settings["RuntimeType"]));

        var wrong = Server("bad");
        Assert.StartsWith("Fail", (await ExampleHost.TestAsync(test, wrong)).Single());
        // The indexer throws on a missing key, so this passes only if the failed test writes
        // FullUrl as null.
        Assert.Null(wrong["FullUrl"]);
    }

    [Theory]
    [InlineData("EMBY")]
    [InlineData("JELLYFIN")]
    public async Task MediaServerBrowsesReadsAndPlaysAnItemById(string type)
    {
        var pairs = new Dictionary<string, string> { ["FullUrl"] = stub.Url, ["UserName"] = "tk", ["Password"] = "tkpass" };
        var (movies, movie) = await ExampleHost.BrowseAsync(type, "Movies/a.mkv", pairs);
        Assert.Equal(["Sub"], (await movies.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Equal("jelly bytes", Text(await ExampleHost.ReadAllAsync(movie)));

        // The Key is the upper-case hex of the UTF-8 path, so "Movies/a.mkv" starts 4D6F; with it,
        // play finds the item even though the URL names only a.mkv.
        var key = Convert.ToHexString(Encoding.UTF8.GetBytes("Movies/a.mkv"));
        var played = await ExampleHost.PlayAsync(type, "http://host/a.mkv", new(pairs) { ["Key"] = key });
        Assert.Equal("jelly bytes", Text(await ExampleHost.ReadAllAsync(played)));
        // The played stream reports the runtime type as its ContentSource.
        Assert.Equal(type, played.ContentSource.ToString());

        // An APIKey alone also opens the server, in place of a user name and password.
        var (byKey, _) = await ExampleHost.BrowseAsync(type, "Movies", new() { ["FullUrl"] = stub.Url, ["APIKey"] = "jfkey" });
        Assert.Equal(["a.mkv"], (await byKey.GetFilesAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task SpfsTestNeedsVersion11AndBrowsesItsFolders()
    {
        var settings = new Dictionary<string, string> { ["ServerUrl"] = "127.0.0.1", ["ServerPort"] = stub.Port.ToString() };
        // The whole first message is compared after normalising line endings, so the reported
        // version must read v1.1.0.0.
        Assert.Equal("Success\nversion: v1.1.0.0\n", (await ExampleHost.TestAsync("TestSPFSConnection", settings)).First().ReplaceLineEndings("\n"));
        Assert.Equal(stub.Url, settings["FullUrl"]);

        var old = stub.Write("spfs.version", "1.0.0.0");
        var refused = new Dictionary<string, string> { ["ServerUrl"] = "127.0.0.1", ["ServerPort"] = stub.Port.ToString() };
        Assert.StartsWith("Fail", (await ExampleHost.TestAsync("TestSPFSConnection", refused)).Single());
        Assert.Null(refused["FullUrl"]);
        File.Delete(old);

        var (music, song) = await ExampleHost.BrowseAsync("SPFS", "Music/s.mp3", settings);
        Assert.Equal(["Live"], (await music.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Equal("spfs bytes", Text(await ExampleHost.ReadAllAsync(song)));
        var (_, live) = await ExampleHost.BrowseAsync("SPFS", "Music/Live/l.mp3", settings);
        Assert.Equal("live bytes", Text(await ExampleHost.ReadAllAsync(live)));
    }

    [Fact]
    public async Task SpmsTestNeedsVersion2()
    {
        var settings = new Dictionary<string, string> { ["ServerHost"] = "127.0.0.1", ["ServerPort"] = stub.SpmsPort.ToString() };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSPMSConnection", settings)).Single());
        Assert.Equal("SPMS", settings["RuntimeType"]);

        // With spms.version set to 1, the test must fail and leave RuntimeType unset.
        var old = stub.Write("spms.version", "1");
        var refused = new Dictionary<string, string> { ["ServerHost"] = "127.0.0.1", ["ServerPort"] = stub.SpmsPort.ToString() };
        Assert.StartsWith("Fail", (await ExampleHost.TestAsync("TestSPMSConnection", refused)).Single());
        Assert.False(refused.ContainsKey("RuntimeType"));
        File.Delete(old);
    }

    [Fact]
    public async Task SpmsBrowsesPlaysAndItsAccessorListsTheSameTree()
    {
        var pairs = new Dictionary<string, string> { ["ServerHost"] = "127.0.0.1", ["ServerPort"] = stub.SpmsPort.ToString() };
        var (root, _) = await ExampleHost.BrowseAsync("SPMS", "", pairs);
        Assert.Equal(["Movies"], (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Equal(["top.mkv"], (await root.GetFilesAsync()).Select(c => c.Name));
        var (_, movie) = await ExampleHost.BrowseAsync("SPMS", "Movies/m.mkv", pairs);
        Assert.Equal("spms movie bytes", Text(await ExampleHost.ReadAllAsync(movie)));

        var played = await ExampleHost.PlayAsync("SPMS", "http://host/Movies/m.mkv", pairs);
        using var stream = (await played.OpenReadAsync()).Stream;
        // Skipping the first 5 bytes, "spms ", leaves "movie bytes", so the played stream must
        // support seeking.
        stream.Seek(5, SeekOrigin.Begin);
        Assert.Equal("movie bytes", new StreamReader(stream).ReadToEnd());

        // DynamicAccesssor with DynamicType SPMS lists the same Movies folder as SPMS itself.
        var (dynamic, _) = await ExampleHost.BrowseAsync("DynamicAccesssor", "Movies", new(pairs) { ["DynamicType"] = "SPMS" });
        Assert.Equal(["m.mkv"], (await dynamic.GetFilesAsync()).Select(c => c.Name));

        var empty = Directory.CreateDirectory(Path.Combine(stub.Data, "spms", "Empty"));
        var (emptyFolder, _) = await ExampleHost.BrowseAsync("SPMS", "Empty", pairs);
        // A folder with no files answers null when asked for a file by name.
        Assert.Null(await emptyFolder.GetFileAsync("m.mkv"));
        empty.Delete();
    }
}
