using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// An NFS client, handed in by the host: its exports, and the folders and files below them,
    /// addressed by paths such as "/export/folder/file".
    /// </summary>
    public interface INFSClientWrapper
    {
        bool IsConnected { get; }
        IReadOnlyList<string> GetExportedDevices();
        IReadOnlyList<NFSItem> GetItemList(string path);
        Stream OpenRead(string path);
    }

    public class NFSItem
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
    }

    public static class NFSClientExtension
    {
        /// <summary>
        /// The host's NFS client for these settings, through the factory it put in the container; null
        /// when the container has none or the client is not connected.
        /// </summary>
        public static INFSClientWrapper TryGetNFSClient(this Dictionary<string, string> pairs, IServiceProvider container)
        {
            try
            {
                var client = (container?.GetService(typeof(Func<Dictionary<string, string>, INFSClientWrapper>)) as Func<Dictionary<string, string>, INFSClientWrapper>)?.Invoke(pairs);
                return client?.IsConnected == true ? client : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// An ISmbFile over an NFS client: the root lists the exports as folders, below them folders and
    /// files. A client that is no longer connected is replaced through reconnect.
    /// </summary>
    public class NFSBridgeFile : ISmbFile
    {
        INFSClientWrapper _client;
        readonly Func<INFSClientWrapper> _reconnect;
        readonly NFSItem _item;

        public NFSBridgeFile(INFSClientWrapper client, Func<INFSClientWrapper> reconnect)
            : this(client, reconnect, "/", new NFSItem { Name = "", IsDirectory = true })
        {
        }

        NFSBridgeFile(INFSClientWrapper client, Func<INFSClientWrapper> reconnect, string path, NFSItem item)
        {
            _client = client;
            _reconnect = reconnect;
            Path = path;
            _item = item;
        }

        public string Path { get; }

        INFSClientWrapper Client()
        {
            if (_client?.IsConnected != true)
            {
                _client = _reconnect?.Invoke() ?? _client;
            }
            return _client;
        }

        public string GetName()
        {
            if (_item.IsDirectory)
            {
                return _item.Name + "/";
            }
            return _item.Name;
        }

        public bool IsDirectory()
        {
            return _item.IsDirectory;
        }

        public bool IsFile()
        {
            return !_item.IsDirectory;
        }

        public bool IsHidden()
        {
            return _item.Name.StartsWith(".");
        }

        public async Task<ISmbFile[]> ListFilesAsync()
        {
            var items = Path == "/" ? Client().GetExportedDevices().Select(c => new NFSItem { Name = c, IsDirectory = true }) : Client().GetItemList(Path);
            return items.Select(c => new NFSBridgeFile(_client, _reconnect, $"{Path.TrimEnd('/')}/{c.Name}", c)).ToArray();
        }

        public IMediaFileItem CreateNamedStream()
        {
            return new NFSNamedStream(_item.Name, (ulong)_item.Size, () => Client().OpenRead(Path));
        }
    }

    /// <summary>
    /// A file of an NFS export, opened through the client when read.
    /// </summary>
    public class NFSNamedStream : INamedRandomAccessStream, IMediaFileItem
    {
        readonly Func<Stream> _open;

        public NFSNamedStream(string name, ulong size, Func<Stream> open)
        {
            Name = name;
            Size = size;
            _open = open;
        }

        public string Name { get; }
        public string DisplayName => System.IO.Path.GetFileNameWithoutExtension(Name);
        public string FileType => System.IO.Path.GetExtension(Name);
        public string ContentType => FileType.GetContentType();
        public ulong? Size { get; set; }
        public object Source => Name;
        public bool IsAvailable => true;
        public ContentSource ContentSource => ContentSource.NFS;
        public object Parent { get; set; }
        public string MediaItemName => Name;
        public bool IsFolder => false;
        public long MediaFileSize => (long)Size.GetValueOrDefault();

        public Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {
            return Task.Run(() => new IRandomAccessStreamOrNetStream { Stream = _open() });
        }
    }

    /// <summary>
    /// The folder accessor over an NFS ISmbFile tree.
    /// </summary>
    public class NFS2FolderFileAccesssor : SMBFolderFileAccesssor
    {
        public NFS2FolderFileAccesssor(ISmbFile smbFile) : base(smbFile, "")
        {
        }

        protected override IFolderFileAccesssor CreateChild(ISmbFile folder)
        {
            return new NFS2FolderFileAccesssor(folder);
        }
    }
}
