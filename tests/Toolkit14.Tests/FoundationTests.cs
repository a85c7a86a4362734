/*
 * Checks the KeyVault, Jackett and ASP.NET handlers through ExampleHost, the routing of handler
 * contexts by runtime type, LocalPlayListFolder on a temp directory, ReflectiveEnumerator and
 * epoch conversion. Jackett and ASP.NET run against the fixture's server, reached through the
 * primary constructor parameter.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using System.Diagnostics;

namespace Toolkit14.Tests;

[Collection("stub")]
public class FoundationTests(StubFixture stub)
{
    [Fact]
    public async Task KeyVaultSavesTypeAndKeepsAnExistingId()
    {
        // A successful test writes RuntimeType and generates a GUID for ID when none is present.
        var settings = new Dictionary<string, string> { ["UserName"] = "bob" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestKeyVaultConnection", settings)).Single());
        Assert.Equal("KEYVAULT", settings["RuntimeType"]);
        Assert.True(Guid.TryParse(settings["ID"], out _));

        // A second test must keep an ID that is already set instead of issuing a new one.
        settings["ID"] = "kept";
        await ExampleHost.TestAsync("TestKeyVaultConnection", settings);
        Assert.Equal("kept", settings["ID"]);

        var empty = new Dictionary<string, string> { ["UserName"] = "" };
        Assert.StartsWith("Failed", (await ExampleHost.TestAsync("TestKeyVaultConnection", empty)).Single());
        Assert.False(empty.ContainsKey("RuntimeType"));
    }

    [Fact]
    public async Task JackettSavesTheQueryUrlOnlyWithTheRightKey()
    {
        var settings = new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = stub.Port.ToString(), ["APIKey"] = "jk" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestJackettConnection", settings)).Single());
        // The saved URL is the query endpoint built from Host, Port and APIKey, and fetching it
        // must return results that include Show.S01E02.mkv.
        Assert.Equal($"{stub.Url}/api/v2.0/indexers/all/results?apikey=jk", settings["URL"]);
        Assert.Contains("Show.S01E02.mkv", await settings["URL"].GetUrlStringAsync());

        var wrong = new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = stub.Port.ToString(), ["APIKey"] = "bad" };
        // A wrong key gives exactly "1: Failed" and saves no URL.
        Assert.Equal("1: Failed", (await ExampleHost.TestAsync("TestJackettConnection", wrong)).Single());
        Assert.False(wrong.ContainsKey("URL"));
    }

    [Fact]
    public async Task AspNetListingIsTestedBrowsedAndRead()
    {
        var settings = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/list/media/" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestASPNETConnection", settings)).Single());
        Assert.Equal("ASPNET", settings["RuntimeType"]);

        var (root, _) = await ExampleHost.BrowseAsync("ASPNET", "", settings);
        Assert.Equal(["Movies"], (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        var readme = Assert.Single(await root.GetFilesAsync());
        Assert.Equal(("readme.txt", 11UL), (readme.Name, readme.Size.Value));

        var (movies, movie) = await ExampleHost.BrowseAsync("ASPNET", "Movies/a.mkv", settings);
        Assert.Equal("hello movie", System.Text.Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(movie)));
        stub.Write("media/Movies/b.mkv", new string('b', 1500));
        // movies was browsed before b.mkv was written, yet the new file is listed, so
        // GetFilesAsync lists the folder again on each call; a.mkv holds "hello movie", 11 bytes.
        Assert.Equal([11UL, 1500UL], (await movies.GetFilesAsync()).Select(c => c.Size.Value));
        // This shows that a path holding spaces and an ampersand still reaches the file and reads
        // it.
        stub.Write("media/Tom & Jerry/Tom & Jerry.mkv", "cartoon");
        var (_, cartoon) = await ExampleHost.BrowseAsync("ASPNET", "Tom & Jerry/Tom & Jerry.mkv", settings);
        Assert.Equal("cartoon", System.Text.Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(cartoon)));

        var empty = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/list/empty/" };
        Assert.StartsWith("Failed", (await ExampleHost.TestAsync("TestASPNETConnection", empty)).Single());
    }

    [Fact]
    public async Task RoutingReachesOnlyTheHandlerOfTheType()
    {
        ExampleHost.Init();
        var pairs = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/list/media/" };
        // Runtime types are matched case-sensitively: ASPNET yields an ASPNETPlaylistFolder while
        // aspnet yields null.
        Assert.IsType<ASPNETPlaylistFolder>(new PlayListFolderRuntimeConfigHandlerContext { Pairs = pairs }.CreateRootFolder("ASPNET"));
        Assert.Null(new PlayListFolderRuntimeConfigHandlerContext { Pairs = pairs }.CreateRootFolder("aspnet"));
        // A type with no download handler, or an unknown type, gives null instead of throwing.
        Assert.Null(await new DownloadRuntimeConfigHandlerContext { Pairs = pairs, Link = new() { Link = "x" } }.DownloadAsync("KEYVAULT"));
        Assert.Null(await new CreateStreamRuntimeConfigHandlerContext { Pairs = pairs }.CreatePlaybackStreamAsync("NOSUCHTYPE"));
    }

    [Fact]
    public async Task LocalFolderListsCreatesDeletesAndReads()
    {
        var dir = Directory.CreateTempSubdirectory("local-");
        File.WriteAllText(Path.Combine(dir.FullName, "f.txt"), "local bytes");
        var folder = new LocalPlayListFolder(dir);
        Assert.True(await folder.CreateFolderAsync("sub"));
        Assert.Equal(["sub"], (await folder.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        var file = Assert.Single(await folder.GetFilesAsync());
        Assert.Equal("local bytes", System.Text.Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(file)));
        File.WriteAllText(Path.Combine(dir.FullName, "g.txt"), "other");
        var other = (await folder.GetFilesAsync()).Single(c => c.Name == "g.txt");
        // A file's DeleteItemsAsync removes other items passed to it, here g.txt, not only itself.
        Assert.True(await ((LocalNamedRandomAccessStream)file).DeleteItemsAsync([other]));
        Assert.Equal(["f.txt"], (await folder.GetFilesAsync()).Select(c => c.Name));

        // An immutable folder cannot be deleted, even by root.
        var stuck = Directory.CreateDirectory(Path.Combine(dir.FullName, "stuck"));
        Process.Start("chattr", ["+i", stuck.FullName]).WaitForExit();
        Assert.False(await folder.DeleteItemsAsync([new LocalPlayListFolder(stuck)]));
        // The flag must be cleared first, because Delete cannot remove an immutable directory
        // either.
        Process.Start("chattr", ["-i", stuck.FullName]).WaitForExit();
        stuck.Delete();

        // A MoviesFinder.FSItem with IsFolder set is deleted as a folder by its path.
        Assert.True(await folder.DeleteItemsAsync([new MoviesFinder.FSItem { Path = Path.Combine(dir.FullName, "sub"), IsFolder = true }]));
        Assert.Empty(await folder.GetPlaylistSubFoldersAsync());
        Assert.True(await ((LocalNamedRandomAccessStream)file).DeleteItemsAsync([file]));
        Assert.Empty(await folder.GetFilesAsync());
        // An empty list of items counts as a failed delete.
        Assert.False(await folder.DeleteItemsAsync(Array.Empty<object>()));
        dir.Delete(true);
    }

    public interface IProbe { }
    public abstract class ProbeBase : IProbe { }
    public class Probe : ProbeBase { }

    [Fact]
    public void TypeEnumerationCreatesOnlyConcreteClasses()
    {
        // Of the three probe types only the concrete class is instantiated; the interface and the
        // abstract base are skipped.
        Assert.IsType<Probe>(Assert.Single(ReflectiveEnumerator.CreateEnumerableOfTypeInstance<IProbe>()));
    }

    [Fact]
    public void EpochMillisecondsAreUtc()
    {
        // 1000 milliseconds after the Unix epoch is 00:00:01 on 1 January 1970.
        Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc), 1000L.FromEpochTime());
    }
}
