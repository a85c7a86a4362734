/*
 * Checks the OneDrive, Synology and aria2 handlers through ExampleHost against the server that
 * StubFixture runs. Each test first runs a connection test. On success that test writes fields
 * such as RuntimeType, URL or Config into the settings dictionary it was given, and on failure it
 * leaves them out. The same settings then drive browsing, reading, playing or queueing a download.
 * The constructor runs before every test, pointing TOOLKIT14_SERVICES at the fixture's URL and
 * rewriting the OneDrive files.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using Newtonsoft.Json.Linq;
using System.Text;

namespace Toolkit14.Tests;

/// <summary>
/// Classes in the same xUnit collection do not run in parallel, which matters because the
/// environment variable set in the constructor is process-wide.
/// </summary>
[Collection("stub")]
public class CloudTests
{
    readonly StubFixture stub;

    public CloudTests(StubFixture stub)
    {
        this.stub = stub;
        Environment.SetEnvironmentVariable("TOOLKIT14_SERVICES", stub.Url);
        stub.Write("onedrive/Videos/v.mp4", "od bytes");
        stub.Write("onedrive/r.txt", "root file");
    }

    /// <summary>
    /// The token key is a parameter because the theory below pairs ONEDRIVEB with RefreshToken and
    /// ONEDRIVE with refresh_token.
    /// </summary>
    static Dictionary<string, string> OneDrive(string tokenKey = "RefreshToken", string token = "odrefresh") =>
        new() { ["ClientId"] = "odclient", ["ClientSecret"] = "odsecret", [tokenKey] = token, ["Path"] = "" };

    [Fact]
    public async Task OneDriveTestSavesTheAccountOnlyForAKnownToken()
    {
        var settings = OneDrive();
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestOneDriveBConnection", settings)).Single());
        Assert.Equal(("ONEDRIVEB", "odrefresh"), (settings["RuntimeType"], settings["RefreshToken"]));

        var wrong = OneDrive(token: "bad");
        // A refused token gives a message starting "Fail Sign-in refused" and leaves RuntimeType
        // unset, so a failed test never marks the account as saved.
        Assert.StartsWith("Fail Sign-in refused", (await ExampleHost.TestAsync("TestOneDriveBConnection", wrong)).Single());
        Assert.False(wrong.ContainsKey("RuntimeType"));
    }

    [Theory]
    [InlineData("ONEDRIVEB", "RefreshToken")]
    [InlineData("ONEDRIVE", "refresh_token")]
    public async Task OneDriveBrowsesReadsAndPlays(string type, string tokenKey)
    {
        var pairs = OneDrive(tokenKey);
        var (root, _) = await ExampleHost.BrowseAsync(type, "", pairs);
        Assert.Equal(["Videos"], (await root.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
        Assert.Equal(["r.txt"], (await root.GetFilesAsync()).Select(c => c.Name));
        var (_, video) = await ExampleHost.BrowseAsync(type, "Videos/v.mp4", pairs);
        Assert.Equal("od bytes", Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(video)));

        // The URL's path names the file read above; a path that stops at the Videos folder gives
        // null instead of a stream.
        var played = await ExampleHost.PlayAsync(type, "http://host/Videos/v.mp4", pairs);
        Assert.Equal(("v.mp4", "od bytes"), (played.Name, Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(played))));
        Assert.Null(await ExampleHost.PlayAsync(type, "http://host/Videos", pairs));
    }

    [Fact]
    public async Task SynologyTestSavesTheUrlAndDownloadCreatesATask()
    {
        var settings = new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = stub.Port.ToString(), ["UserName"] = "tk", ["Password"] = "tkpass" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestSynologyConnection", settings)).Single());
        Assert.Equal(stub.Url, settings["URL"]);
        // The copy keeps Host, Port and UserName but drops the URL the successful test wrote,
        // otherwise the ContainsKey check below could not show whether the failed test wrote one.
        var wrong = new Dictionary<string, string>(settings) { ["Password"] = "bad" };
        wrong.Remove("URL");
        Assert.Equal("SYNO.API.Auth.login failed with error code 400", (await ExampleHost.TestAsync("TestSynologyConnection", wrong)).Single());
        Assert.False(wrong.ContainsKey("URL"));

        var link = $"{stub.Url}/files/onedrive/r.txt";
        var created = JObject.Parse(await ExampleHost.DownloadAsync("SYNOLOGY", new DebridDownloadConfig { Link = link }, settings));
        // A direct login yields the session id the task list call needs, so the test can confirm
        // that a task with this link carries the id DownloadAsync returned in task_id.
        var sid = (string)JObject.Parse(await $"{stub.Url}/webapi/auth.cgi?api=SYNO.API.Auth&method=login&account=tk&passwd=tkpass".GetUrlStringAsync())["data"]["sid"];
        var tasks = JObject.Parse(await $"{stub.Url}/webapi/DownloadStation/task.cgi?api=SYNO.DownloadStation.Task&method=list&_sid={sid}".GetUrlStringAsync())["data"]["tasks"];
        Assert.Contains(tasks, c => (string)c["uri"] == link && (string)c["id"] == (string)created["task_id"][0]);
        Assert.Null(await ExampleHost.DownloadAsync("SYNOLOGY", new DebridDownloadConfig { Link = link, KeepInstantOnly = true }, settings));
    }

    [Fact]
    public async Task Aria2TestSavesTheConfigAndAria2FetchesTheLink()
    {
        var settings = new Dictionary<string, string> { ["Host"] = "127.0.0.1", ["Port"] = "6800", ["SecretToken"] = "tksecret" };
        Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestAria2Connection", settings)).Single());
        Assert.Equal("http://127.0.0.1:6800/jsonrpc", JObject.Parse(settings["Config"])["Url"]);
        var wrong = new Dictionary<string, string>(settings) { ["SecretToken"] = "bad" };
        wrong.Remove("Config");
        Assert.Equal("aria2: Unauthorized", (await ExampleHost.TestAsync("TestAria2Connection", wrong)).Single());
        Assert.False(wrong.ContainsKey("Config"));

        // A fresh GUID in the name keeps a file left by an earlier run from passing the check.
        var name = $"aria-{Guid.NewGuid():N}.txt";
        stub.Write(name, "fetched by aria2");
        var target = Path.Combine(Path.GetDirectoryName(ShareTests.Share), "aria2", name);
        var answer = await ExampleHost.DownloadAsync("ARIA2", new DebridDownloadConfig { Link = $"{stub.Url}/files/{name}" }, settings);
        Assert.NotEmpty((string)JObject.Parse(answer)["gid"]);
        // aria2 writes the file on its own schedule, so this polls every 100 ms for at most 50
        // tries, about 5 seconds, until the file holds 16 bytes, the UTF-8 length of "fetched by
        // aria2".
        for (var i = 0; i < 50 && !(File.Exists(target) && new FileInfo(target).Length == 16); i++) await Task.Delay(100);
        Assert.Equal("fetched by aria2", File.ReadAllText(target));
        Assert.Null(await ExampleHost.DownloadAsync("ARIA2", new DebridDownloadConfig { Link = $"{stub.Url}/files/{name}", KeepInstantOnly = true }, settings));
    }
}
