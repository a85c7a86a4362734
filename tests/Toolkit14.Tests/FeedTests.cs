/*
 * Checks the IPTV and podcast handlers against M3U, RSS and OPML files that the constructor writes
 * to the fixture's server. The connection tests must succeed only on a source with entries. On
 * success they save RuntimeType, and for podcasts also the feed title. Browsing turns M3U groups
 * and OPML outlines into folders, and playlist entries or feed episodes into files.
 */
using dalnefen.Toolkit14;

namespace Toolkit14.Tests;

[Collection("stub")]
public class FeedTests
{
    readonly StubFixture stub;

    public FeedTests(StubFixture stub)
    {
        this.stub = stub;
        stub.Write("tv/one.ts", "channel one bytes");
        // Two entries sit in the groups News and Sport; only one.ts is written, so Two is listed
        // but only One is read.
        stub.Write("tv/list.m3u", $"#EXTM3U\n#EXTINF:-1 group-title=\"News\",One\n{stub.Url}/files/tv/one.ts\n#EXTINF:-1 group-title=\"Sport\",Two\n{stub.Url}/files/tv/two.ts\n");
        stub.Write("tv/empty.m3u", "#EXTM3U\n");
        stub.Write("pod/ep1.mp3", "episode one");
        // The second item has no enclosure, so it carries no audio to list.
        stub.Write("pod/feed.xml", $"<rss><channel><title>My Show</title><item><title>Ep 1</title><enclosure url=\"{stub.Url}/files/pod/ep1.mp3\" length=\"11\"/></item><item><title>No audio</title></item></channel></rss>");
        stub.Write("pod/none.xml", "<rss><channel><title>Nothing</title></channel></rss>");
        stub.Write("pod/list.opml", $"<opml><head><title>Feeds</title></head><body><outline text=\"Show A\" xmlUrl=\"{stub.Url}/files/pod/feed.xml\"/></body></opml>");
    }

    static string Text(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

    [Fact]
    public async Task IptvTestPassesOnlyOnAPlaylistWithEntries()
    {
        var settings = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/files/tv/list.m3u", ["ID"] = "kept" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestIPTVConnection", settings)).Single());
        Assert.Equal(("IPTV", "kept"), (settings["RuntimeType"], settings["ID"]));

        // An empty playlist and a missing file must both fail and save no RuntimeType.
        foreach (var url in new[] { $"{stub.Url}/files/tv/empty.m3u", $"{stub.Url}/files/tv/missing.m3u" })
        {
            var failed = new Dictionary<string, string> { ["URL"] = url };
            Assert.StartsWith("Failed", (await ExampleHost.TestAsync("TestIPTVConnection", failed)).Single());
            Assert.False(failed.ContainsKey("RuntimeType"));
        }
        // With no URL at all, the test returns no message instead of a failure.
        Assert.Empty(await ExampleHost.TestAsync("TestIPTVConnection", new Dictionary<string, string>()));
    }

    [Fact]
    public async Task IptvRootListsGroupsAndEveryEntryAndAGroupItsChannels()
    {
        var pairs = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/files/tv/list.m3u" };
        var (root, _) = await ExampleHost.BrowseAsync("IPTV", "", pairs);
        Assert.Equal(["News", "Sport"], (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        // The root lists every entry of the playlist as a file, next to one folder per group.
        Assert.Equal(["One", "Two"], (await root.GetFilesAsync()).Select(c => c.Name));

        var (news, one) = await ExampleHost.BrowseAsync("IPTV", "News/One", pairs);
        Assert.Equal(["One"], (await news.GetFilesAsync()).Select(c => c.Name));
        // A group has no subfolders, and that comes back as null instead of an empty list.
        Assert.Null(await news.GetPlaylistSubFoldersAsync());
        Assert.Equal("channel one bytes", Text(await ExampleHost.ReadAllAsync(one)));
    }

    [Fact]
    public async Task PodcastTestSavesTheTitleAndFailsOnAFeedWithoutEpisodes()
    {
        var settings = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/files/pod/feed.xml" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestPODCASTSConnection", settings)).Single());
        Assert.Equal(("PODCASTS", "My Show"), (settings["RuntimeType"], settings["Title"]));

        var none = new Dictionary<string, string> { ["URL"] = $"{stub.Url}/files/pod/none.xml" };
        Assert.StartsWith("Failed", (await ExampleHost.TestAsync("TestPODCASTSConnection", none)).Single());
    }

    [Fact]
    public async Task PodcastFeedListsEpisodesAndAnOutlineListItsFeeds()
    {
        var (_, episode) = await ExampleHost.BrowseAsync("PODCASTS", "Ep 1", new() { ["URL"] = $"{stub.Url}/files/pod/feed.xml" });
        // The size comes from the enclosure's length attribute, 11, which here equals the byte
        // count of "episode one".
        Assert.Equal(11UL, episode.Size);
        Assert.Equal("episode one", Text(await ExampleHost.ReadAllAsync(episode)));

        var (list, _) = await ExampleHost.BrowseAsync("PODCASTS", "", new() { ["URL"] = $"{stub.Url}/files/pod/list.opml" });
        // An OPML outline becomes a folder named by its text attribute, holding the episodes of
        // the feed at its xmlUrl; the item without an enclosure is not listed.
        var show = Assert.Single(await list.GetPlaylistSubFoldersAsync());
        Assert.Equal("Show A", show.Name);
        Assert.Equal(["Ep 1"], (await show.GetFilesAsync()).Select(c => c.Name));
    }
}
