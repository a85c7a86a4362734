/*
 * Checks the Real-Debrid, AllDebrid and Premiumize handlers and MagnetLinkDetector against the
 * fixture's server. The constructor writes a three-file Show.S01 folder under debrid and a torrent
 * file named show.torrent. The Download helper sends every link with APIKey "dk" and season 1,
 * episode 1, so the tests differ only in type, link and the FullSeason and KeepInstantOnly flags.
 * Links come as a magnet, a torrent file URL, or a /redirect URL pointing at either.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Toolkit14.Tests;

[Collection("stub")]
public class DebridTests
{
    /// <summary>
    /// The two magnets differ in hash and name; only Show.S01 has files written below, and Missing
    /// feeds the KeepInstantOnly tests.
    /// </summary>
    const string Magnet = "magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567&dn=Show.S01";
    const string Missing = "magnet:?xt=urn:btih:1123456789abcdef0123456789abcdef01234567&dn=Missing";
    readonly StubFixture stub;

    public DebridTests(StubFixture stub)
    {
        this.stub = stub;
        Environment.SetEnvironmentVariable("TOOLKIT14_SERVICES", stub.Url);
        stub.Write("debrid/Show.S01/Show.S01E01.mkv", "episode one");
        stub.Write("debrid/Show.S01/Show.S01E02.mkv", "episode two longer");
        stub.Write("debrid/Show.S01/sample.txt", "s");
        File.WriteAllBytes(Path.Combine(stub.Data, "show.torrent"), Torrent("Show.S01"));
    }

    /// <summary>
    /// Builds a small bencoded torrent whose info dictionary holds a length, a name, a piece length
    /// and 20 bytes of pieces; the name is length-prefixed, so "Show.S01" becomes 8:Show.S01.
    /// </summary>
    static byte[] Torrent(string name) =>
        Encoding.ASCII.GetBytes($"d8:announce9:http://x/4:infod6:lengthi3e4:name{name.Length}:{name}12:piece lengthi16384e6:pieces20:{new string('x', 20)}ee");

    /// <summary>
    /// The target is URL-escaped so that a magnet's ? and &amp; stay inside the to parameter.
    /// </summary>
    string Redirect(string to) => $"{stub.Url}/redirect?to={Uri.EscapeDataString(to)}";

    static Task<string> Download(string type, string link, bool fullSeason = false, bool keepInstantOnly = false) =>
        ExampleHost.DownloadAsync(type, new DebridDownloadConfig { Link = link, FullSeason = fullSeason, Season = 1, Episode = 1, KeepInstantOnly = keepInstantOnly }, new() { ["APIKey"] = "dk" });

    [Theory]
    [InlineData("TestREALDEBRIDConnection", "REALDEBRID", "bad_token")]
    [InlineData("ConnectALLDEBRIDConnection", "ALLDEBRID", "The auth apikey is invalid")]
    [InlineData("ConnectPremiumizeConnection", "Premiumize", "Not logged in.")]
    public async Task DebridTestSavesTheAccountOnlyForTheRightKey(string test, string type, string refusal)
    {
        var settings = new Dictionary<string, string> { ["APIKey"] = "dk", ["ID"] = "kept" };
        // A successful test returns "Success" and then a JSON body on the next line; line endings
        // are normalised first so CRLF output still matches.
        Assert.StartsWith("Success\n{", (await ExampleHost.TestAsync(test, settings)).Single().ReplaceLineEndings("\n"));
        // The ID already in the settings must come through the test unchanged.
        Assert.Equal((type, "kept"), (settings["RuntimeType"], settings["ID"]));

        var wrong = new Dictionary<string, string> { ["APIKey"] = "bad" };
        Assert.Equal(refusal, (await ExampleHost.TestAsync(test, wrong)).Single());
        Assert.False(wrong.ContainsKey("RuntimeType"));
    }

    [Theory]
    [InlineData("REALDEBRID")]
    [InlineData("Premiumize")]
    public async Task DebridDownloadGivesTheLargestFileOrTheAskedEpisode(string type)
    {
        // The answer names the largest file: E02, at 18 bytes for "episode two longer", beats E01
        // at 11 and sample.txt at 1, and InstantURL must serve those same bytes.
        foreach (var link in new[] { Magnet, Redirect(Magnet), $"{stub.Url}/files/show.torrent", Redirect($"{stub.Url}/files/show.torrent") })
        {
            var answer = JObject.Parse(await Download(type, link));
            Assert.Equal(("Show.S01E02.mkv", 18L), ((string)answer["InstantName"], (long)answer["InstantSize"]));
            Assert.Equal("episode two longer", await ((string)answer["InstantURL"]).GetUrlStringAsync());
        }
        // With FullSeason set, the pick is the file for the asked season 1, episode 1, instead of
        // the largest one.
        Assert.Equal("Show.S01E01.mkv", (string)JObject.Parse(await Download(type, Magnet, fullSeason: true))["InstantName"]);
        Assert.Null(await Download(type, "http://127.0.0.1:1/nothing"));
    }

    [Fact]
    public async Task AllDebridDownloadAddsEachKindOfLink()
    {
        foreach (var link in new[] { Magnet, Redirect(Magnet), $"{stub.Url}/files/show.torrent" })
        {
            var answer = JObject.Parse(await Download("ALLDEBRID", link));
            // AllDebrid answers with the torrent's Name and a Ready flag instead of the Instant
            // fields the other two return.
            Assert.Equal(("Show.S01", true), ((string)answer["Name"], (bool)answer["Ready"]));
        }
    }

    [Theory]
    [InlineData("REALDEBRID", "torrents")]
    [InlineData("ALLDEBRID", "torrents")]
    public async Task KeepInstantOnlyRemovesWhatHasNoDirectLink(string type, string folder)
    {
        await Download(type, Missing, fullSeason: true, keepInstantOnly: true);
        var (list, _) = await ExampleHost.BrowseAsync(type, folder, new() { ["APIKey"] = "dk" });
        // The null fallback covers a listing that returns null instead of an empty list.
        Assert.DoesNotContain("Missing", (await list.GetPlaylistSubFoldersAsync() ?? []).Select(c => c.Name));
    }

    [Fact]
    public async Task PremiumizeKeepInstantOnlyDeletesTheTransfer()
    {
        await Download("Premiumize", Missing, fullSeason: true, keepInstantOnly: true);
        // The transfers folder hides a transfer that has no folder yet, so the service's own list is read.
        Assert.DoesNotContain("Missing", await $"{stub.Url}/pm/api/transfer/list?apikey=dk".GetUrlStringAsync());
    }

    [Theory]
    [InlineData("REALDEBRID", "torrents")]
    [InlineData("Premiumize", "transfers")]
    [InlineData("ALLDEBRID", "torrents")]
    public async Task DebridBrowsesAndPlaysTheFilesOfATorrent(string type, string folder)
    {
        // Adding the magnet first makes Show.S01 appear under the type's folder before it is
        // browsed.
        await Download(type, Magnet);
        var pairs = new Dictionary<string, string> { ["APIKey"] = "dk" };
        var (_, file) = await ExampleHost.BrowseAsync(type, $"{folder}/Show.S01/Show.S01E02.mkv", pairs);
        Assert.Equal("episode two longer", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(file)));
        var played = await ExampleHost.PlayAsync(type, $"http://host/{folder}/Show.S01/Show.S01E02.mkv", pairs);
        Assert.Equal("episode two longer", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(played)));
        // A play URL whose path lies outside the type's folder gives null.
        Assert.Null(await ExampleHost.PlayAsync(type, "http://host/elsewhere/Show.S01E02.mkv", pairs));
    }

    [Fact]
    public async Task RealDebridListsUnrestrictedDownloadsAndItsAccessorServesTheDynamicFolder()
    {
        await Download("REALDEBRID", Magnet);
        var pairs = new Dictionary<string, string> { ["APIKey"] = "dk" };
        var (downloads, _) = await ExampleHost.BrowseAsync("REALDEBRID", "downloads", pairs);
        Assert.Contains("Show.S01E02.mkv", (await downloads.GetFilesAsync()).Select(c => c.Name));

        foreach (var (type, path) in new[] { ("REALDEBRID", "torrents/Show.S01"), ("Premiumize", "transfers/Show.S01"), ("ALLDEBRID", "torrents/Show.S01") })
        {
            await Download(type, Magnet);
            // DynamicAccesssor reads DynamicType from a copy of the pairs and browses as that
            // type, so one loop covers all three services.
            var (folder, _) = await ExampleHost.BrowseAsync("DynamicAccesssor", path, new(pairs) { ["DynamicType"] = type });
            Assert.Contains("Show.S01E02.mkv", (await folder.GetFilesAsync()).Select(c => c.Name));
        }
    }

    [Fact]
    public async Task MagnetLinkDetectorTellsMagnetsTorrentsAndRedirects()
    {
        Assert.True(MagnetLinkDetector.IsMagnetLink(Magnet));
        Assert.False(MagnetLinkDetector.IsMagnetLink("http://host/file.torrent"));

        Assert.True(MagnetLinkDetector.IsTorrentFile(Torrent("x")));
        Assert.False(MagnetLinkDetector.IsTorrentFile(Encoding.ASCII.GetBytes("d4:name1:xe")));

        // Both redirect helpers resolve the to parameter back to the magnet, while a URL that
        // leads to a torrent file gives null.
        Assert.Equal(Magnet, await MagnetLinkDetector.IsRedirectMagnetLink(Redirect(Magnet)));
        Assert.Equal(Magnet, MagnetLinkDetector.GetRedirectLocation(Redirect(Magnet)));
        Assert.Null(await MagnetLinkDetector.IsRedirectMagnetLink($"{stub.Url}/files/show.torrent"));

        // DownloadBytesAsyncLocal follows the redirect to the exact bytes the constructor wrote,
        // and a missing file gives null.
        Assert.Equal(Torrent("Show.S01"), await MagnetLinkDetector.DownloadBytesAsyncLocal(Redirect($"{stub.Url}/files/show.torrent")));
        Assert.Null(await MagnetLinkDetector.DownloadBytesAsyncLocal($"{stub.Url}/files/none.torrent"));
    }
}
