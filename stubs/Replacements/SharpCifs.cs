// Replacement of the SharpCifs package, which no registry here serves: only the members this
// library calls, for smb://[user:password@]host/[share/[path/]] addresses, handing the real work on
// to SMBLibrary's SMB2 client. A host address with no share lists the shares. Written from its callers.
using System.Collections.Concurrent;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace SharpCifs
{
    /// <summary>
    /// The stub drops every key it is given, whereas SharpCifs keeps these properties in its
    /// configuration for the connections it opens afterwards.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// The client's settings; SMBLibrary picks its own local port, so jcifs.smb.client.lport
        /// changes nothing here.
        /// </summary>
        public static void SetProperty(string key, string value)
        {
        }
    }
}

namespace SharpCifs.Smb
{
    public class SmbFile
    {
        static readonly ConcurrentDictionary<string, SMB2Client> clients = new();
        readonly Uri _uri;
        readonly string _user, _password, _share;
        readonly string[] _path;
        FileAttributes? _attributes;

        public SmbFile(string url)
        {
            _uri = new Uri(url);
            var userInfo = _uri.UserInfo.Split(':', 2);
            _user = Uri.UnescapeDataString(userInfo[0]);
            _password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "";
            var segments = _uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            _share = segments.FirstOrDefault();
            _path = segments.Skip(1).ToArray();
        }

        SmbFile(string url, FileAttributes attributes) : this(url)
        {
            _attributes = attributes;
        }

        string SharePath => string.Join("\\", _path);

        public string GetPath() => _uri.OriginalString;

        public string GetName()
        {
            var name = _path.LastOrDefault() ?? _share ?? _uri.Host;
            return IsDirectory() ? name + "/" : name;
        }

        public bool IsDirectory()
        {
            // A path ending in '/' counts as a folder here without asking the server, and any
            // other path that does not exist makes Stat throw, whereas SharpCifs asks the server
            // and answers false for a path that does not exist.
            if (_share == null || _path.Length == 0 || _attributes == null && _uri.AbsolutePath.EndsWith('/'))
            {
                return true;
            }
            _attributes ??= Stat();
            return _attributes.Value.HasFlag(FileAttributes.Directory);
        }

        public bool IsFile() => !IsDirectory();

        /// <summary>
        /// SharpCifs takes the server's hidden attribute for a file, but this stub also counts a
        /// name starting with a dot as hidden, and it sees that attribute only on entries that came
        /// from a listing.
        /// </summary>
        public bool IsHidden() => (_path.LastOrDefault() ?? _share ?? "").StartsWith('.') || _path.Length == 0 && (_share ?? "").EndsWith('$')
            || _attributes?.HasFlag(FileAttributes.Hidden) == true;

        SMB2Client Client()
        {
            var key = $"{_user}\n{_password}\n{_uri.Host}";
            if (clients.TryGetValue(key, out var client) && client.IsConnected)
            {
                return client;
            }
            client = new SMB2Client();
            if (!client.Connect(_uri.Host, SMBTransportType.DirectTCPTransport))
            {
                throw new SmbException($"Failed to connect to {_uri.Host}");
            }
            var status = client.Login(string.Empty, _user, _password);
            if (status != NTStatus.STATUS_SUCCESS)
            {
                client.Disconnect();
                throw new SmbException(status.ToString());
            }
            return clients[key] = client;
        }

        ISMBFileStore Store()
        {
            var store = Client().TreeConnect(_share, out var status);
            return status == NTStatus.STATUS_SUCCESS ? store : throw new SmbException(status.ToString());
        }

        object Open(ISMBFileStore store, bool directory)
        {
            var status = store.CreateFile(out var handle, out _, SharePath,
                directory ? (AccessMask)DirectoryAccessMask.FILE_LIST_DIRECTORY | AccessMask.SYNCHRONIZE : AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE,
                FileAttributes.Normal, ShareAccess.Read, CreateDisposition.FILE_OPEN,
                (directory ? CreateOptions.FILE_DIRECTORY_FILE : CreateOptions.FILE_NON_DIRECTORY_FILE) | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
            return status == NTStatus.STATUS_SUCCESS ? handle : throw new SmbException($"{status}: {GetPath()}");
        }

        FileAttributes Stat()
        {
            var store = Store();
            var status = store.CreateFile(out var handle, out _, SharePath, AccessMask.SYNCHRONIZE | (AccessMask)FileAccessMask.FILE_READ_ATTRIBUTES,
                FileAttributes.Normal, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw new SmbException($"{status}: {GetPath()}");
            }
            store.GetFileInformation(out var info, handle, FileInformationClass.FileBasicInformation);
            store.CloseFile(handle);
            return ((FileBasicInformation)info).FileAttributes;
        }

        public SmbFile[] ListFiles()
        {
            var prefix = GetPath().TrimEnd('/') + "/";
            if (_share == null)
            {
                var shares = Client().ListShares(out var status);
                return status == NTStatus.STATUS_SUCCESS ? shares.Select(c => new SmbFile(prefix + Uri.EscapeDataString(c) + "/")).ToArray() : throw new SmbException(status.ToString());
            }
            var store = Store();
            var handle = Open(store, true);
            store.QueryDirectory(out var entries, handle, "*", FileInformationClass.FileDirectoryInformation);
            store.CloseFile(handle);
            return (entries ?? []).OfType<FileDirectoryInformation>().Where(c => c.FileName is not ("." or ".."))
                .Select(c => new SmbFile(prefix + Uri.EscapeDataString(c.FileName) + (c.FileAttributes.HasFlag(FileAttributes.Directory) ? "/" : ""), c.FileAttributes))
                .ToArray();
        }

        public Task<SmbFile[]> ListFilesAsync() => Task.Run(ListFiles);

        public Task<Stream> GetInputStreamAsync() => Task.Run<Stream>(() =>
        {
            var store = Store();
            return new SmbFileInputStream(store, Open(store, false));
        });

        /// <summary>
        /// Reads the opened file in chunks of the store's largest read; closes it when disposed.
        /// </summary>
        class SmbFileInputStream(ISMBFileStore store, object handle) : Stream
        {
            long position;

            public override int Read(byte[] buffer, int offset, int count)
            {
                var status = store.ReadFile(out var data, handle, position, (int)Math.Min(count, store.MaxReadSize));
                if (status == NTStatus.STATUS_END_OF_FILE) return 0;
                if (status != NTStatus.STATUS_SUCCESS) throw new IOException(status.ToString());
                Array.Copy(data, 0, buffer, offset, data.Length);
                position += data.Length;
                return data.Length;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) store.CloseFile(handle);
                base.Dispose(disposing);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => position; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    public class SmbException(string message) : IOException(message);
}
