/*
 * Checks the NFS handler with a client that ExampleHost.AddNfsClient registers over a temp
 * directory, where host1 and empty act as hosts and their subdirectories as exports. Each test
 * registers the client itself and removes the factory in finally, so no other test sees it.
 */
using dalnefen.Toolkit14;

namespace Toolkit14.Tests;

[Collection("stub")]
public class NfsTests
{
    /// <summary>
    /// xUnit builds the class anew for each test, so every test gets its own temp tree.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("nfs-").FullName;

    public NfsTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "host1", "exp1", "Sub"));
        Directory.CreateDirectory(Path.Combine(root, "host1", "exp2"));
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        File.WriteAllText(Path.Combine(root, "host1", "exp1", "Sub", "f.txt"), "nfs bytes");
    }

    [Fact]
    public async Task NfsTestNeedsAClientWithExports()
    {
        ExampleHost.AddNfsClient(root);
        try
        {
            var settings = new Dictionary<string, string> { ["HostName"] = "host1" };
            Assert.StartsWith("Success", (await ExampleHost.TestAsync("TestNFSConnection", settings)).Single());
            Assert.Equal("NFS", settings["RuntimeType"]);

            var empty = new Dictionary<string, string> { ["HostName"] = "empty" };
            // A host with no exports returns no message and leaves the settings holding only
            // HostName.
            Assert.Empty(await ExampleHost.TestAsync("TestNFSConnection", empty));
            Assert.Single(empty);
        }
        finally
        {
            ExampleHost.Container.RemoveService(typeof(Func<Dictionary<string, string>, INFSClientWrapper>));
        }
    }

    [Fact]
    public async Task NfsListsExportsFoldersAndReadsAFileButNeedsTheHostsClient()
    {
        var pairs = new Dictionary<string, string> { ["HostName"] = "host1" };
        // Without a registered client, browsing yields no folder.
        Assert.Null((await ExampleHost.BrowseAsync("NFS", "", pairs)).Item1);
        ExampleHost.AddNfsClient(root);
        try
        {
            var (exports, _) = await ExampleHost.BrowseAsync("NFS", "", pairs);
            Assert.Equal(["exp1", "exp2"], (await exports.GetPlaylistSubFoldersAsync()).Select(c => c.Name));
            var (_, file) = await ExampleHost.BrowseAsync("NFS", "exp1/Sub/f.txt", pairs);
            Assert.Equal("nfs bytes", System.Text.Encoding.UTF8.GetString(await ExampleHost.ReadAllAsync(file)));
        }
        finally
        {
            ExampleHost.Container.RemoveService(typeof(Func<Dictionary<string, string>, INFSClientWrapper>));
        }
    }
}
