// Stand-in NFS client, so that the project's code runs: no NFS client package is served and a
// protocol client is not rebuilt here. It serves a local folder, each subfolder an export. The
// host (example/) puts a factory for it in the container.
using dalnefen.Toolkit14;

namespace Stubs;

public class StandInNFSClient(string folder) : INFSClientWrapper
{
    public bool IsConnected => Directory.Exists(folder);

    public IReadOnlyList<string> GetExportedDevices() => Directory.GetDirectories(folder).Select(Path.GetFileName).Order().ToArray();

    string Local(string path) => Path.Combine(folder, path.TrimStart('/'));

    public IReadOnlyList<NFSItem> GetItemList(string path) => new DirectoryInfo(Local(path)).GetFileSystemInfos().OrderBy(c => c.Name)
        .Select(c => new NFSItem { Name = c.Name, IsDirectory = c is DirectoryInfo, Size = c is FileInfo f ? f.Length : 0 }).ToArray();

    public Stream OpenRead(string path) => File.OpenRead(Local(path));
}
