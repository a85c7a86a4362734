/*
 * Talks to a media server over TCP with newline-delimited JSON. Each request goes out as one line,
 * and the answer is the next line read from a StreamReader kept per client. The static service
 * asks for server info, lists the files or folders under a path, and reads a byte range that comes
 * back as Base64. ScorpioStream2 builds a seekable stream from range reads over one connection
 * that it opens lazily, and it learns the file length from each answer. SPMSFolderFileAccesssor
 * opens a fresh connection for each listing, wraps files as playable media items and wraps
 * subfolders as new accessors. Calls on one client must not overlap, because answers are paired
 * with requests only by their order on the connection.
 */
using dalnefen.ScorpioPlayer.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public interface IScorpioServerFile
    {
        string Name { get; }
        string FullName { get; }
    }

    public interface IScorpioServerFolder : IPlayListFolder
    {
        string FullName { get; }
    }

    /// <summary>
    /// A file or folder of the media server; FullName is its path on the server.
    /// </summary>
    public class ScorpioServerFile : IScorpioServerFile
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public long Size { get; set; }
    }

    public class ScorpioServerInfo
    {
        public int? Version { get; set; }
    }

    /// <summary>
    /// The media server's TCP protocol: one JSON request line, one JSON answer line, on a connected
    /// client. Requests: info; files and folders of a path ("" is the root); read of a file range.
    /// </summary>
    public static class ScorpioSocketService
    {
        /// <summary>
        /// One reader per client, created on the first request and reused after that. A reader may
        /// buffer bytes beyond the answer line, so a new reader for each request could drop the
        /// start of a later answer. The weak table releases the reader once the client itself is
        /// collected.
        /// </summary>
        static readonly ConditionalWeakTable<TcpClient, StreamReader> readers = new();

        /// <summary>
        /// The timeout covers only the wait for the answer line, not the write. When the timeout
        /// passes, WaitAsync throws TimeoutException.
        /// </summary>
        static async Task<JToken> RequestAsync(TcpClient client, object request, int timeoutSeconds = 30)
        {
            var stream = client.GetStream();
            var line = Encoding.UTF8.GetBytes(request.ToJSONString() + "\n");
            await stream.WriteAsync(line);
            var answer = await readers.GetValue(client, c => new StreamReader(c.GetStream(), Encoding.UTF8)).ReadLineAsync()
                .WaitAsync(TimeSpan.FromSeconds(timeoutSeconds));
            // A null line means the stream ended before an answer arrived, and this is reported as
            // an IOException. Otherwise the line is parsed as one JSON value: an object for info
            // and read, an array for listings.
            return answer == null ? throw new IOException("The media server closed the connection.") : JToken.Parse(answer);
        }

        public static async Task<ScorpioServerInfo> GetScorpioStreamingServerInfoAsync(TcpClient client, int timeoutSeconds)
        {
            // A Version field missing from the answer stays null.
            return (await RequestAsync(client, new { op = "info" }, timeoutSeconds)).ToObject<ScorpioServerInfo>();
        }

        internal static async Task<ScorpioServerFile[]> ListAsync(TcpClient client, string op, string path)
        {
            // A null path is sent as the empty string, which lists the root.
            return (await RequestAsync(client, new { op, path = path ?? "" })).ToObject<ScorpioServerFile[]>();
        }

        /// <summary>
        /// The root listings send the empty path. OpenFolderAsync and GetSubFolderAsync send the
        /// same request with the folder's FullName instead.
        /// </summary>
        public static Task<ScorpioServerFile[]> GetFilesAsync(TcpClient client)
        {
            return ListAsync(client, "files", "");
        }

        public static Task<ScorpioServerFile[]> GetFoldersAsync(TcpClient client)
        {
            return ListAsync(client, "folders", "");
        }

        public static Task<ScorpioServerFile[]> OpenFolderAsync(TcpClient client, IScorpioServerFolder folder)
        {
            return ListAsync(client, "files", folder.FullName);
        }

        public static Task<ScorpioServerFile[]> GetSubFolderAsync(TcpClient client, IScorpioServerFolder folder)
        {
            return ListAsync(client, "folders", folder.FullName);
        }

        /// <summary>
        /// Up to count bytes of the file from offset, and the file's whole length.
        /// </summary>
        public static async Task<(long Length, byte[] Data)> ReadAsync(TcpClient client, string fullName, long offset, int count)
        {
            var answer = await RequestAsync(client, new { op = "read", path = fullName, offset, count });
            // The Length field is required, and the cast fails without it. A missing Data field
            // gives an empty array, so the caller sees zero bytes rather than an exception.
            return ((long)answer["Length"], Convert.FromBase64String((string)answer["Data"] ?? ""));
        }
    }

    public abstract class ScorpioRandomAccessStream : ReadOnlySeekableStream
    {
    }

    /// <summary>
    /// A seekable read-only stream of a media server file, read in ranges over its own connection.
    /// </summary>
    public class ScorpioStream2 : ScorpioRandomAccessStream
    {
        readonly IScorpioServerFile _file;
        readonly string _host;
        readonly int _port;
        /// <summary>
        /// Opened by the first range read and reused by every later read until Dispose.
        /// </summary>
        TcpClient _client;
        /// <summary>
        /// Null until the first read or Length query, then overwritten by the length in every
        /// answer.
        /// </summary>
        long? _length;

        public ScorpioStream2(IScorpioServerFile file, string host, int port)
        {
            _file = file;
            _host = host;
            _port = port;
        }

        (long, byte[]) ReadRange(long offset, int count)
        {
            if (_client == null)
            {
                _client = new TcpClient();
                _client.Connect(_host, _port);
            }
            // Blocks on the async read because Stream.Read is synchronous. Every answer also
            // carries the file length, which is cached in _length.
            var result = ScorpioSocketService.ReadAsync(_client, _file.FullName, offset, count).GetAwaiter().GetResult();
            _length = result.Item1;
            return result;
        }

        /// <summary>
        /// Before any read, a zero-byte read at offset 0 fetches only the length. After that, the
        /// value from the latest answer is used with no further request.
        /// </summary>
        public override long Length => _length ??= ReadRange(0, 0).Item1;

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each request asks for at most 1 << 20 bytes. For example, a Read of 4194304 bytes
            // returns at most 1048576, so callers must loop. An empty answer returns 0.
            var (_, data) = ReadRange(Position, Math.Min(count, 1 << 20));
            Array.Copy(data, 0, buffer, offset, data.Length);
            // Position advances by the bytes that arrived, which can be fewer than were asked for.
            Position += data.Length;
            return data.Length;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A stream that was never read has no client to close.
                _client?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The categorizer's accessor over the media server's folders (names starting with "@" hidden).
    /// </summary>
    public class SPMSFolderFileAccesssor : IFolderFileAccesssor
    {
        /// <summary>
        /// Left unset by the public constructor until SetStreamSocket supplies them.
        /// </summary>
        string _host;
        int _port;
        /// <summary>
        /// Null for the root accessor, which ListAsync sends as the empty path.
        /// </summary>
        readonly string _fullName;
        readonly string _name;

        /// <summary>
        /// Root accessor: SetStreamSocket must be called before any listing, since ListAsync
        /// connects to _host and _port.
        /// </summary>
        public SPMSFolderFileAccesssor()
        {
        }

        /// <summary>
        /// Subfolder accessor made by GetMediaFolderItemsAsync. It inherits the parent's server
        /// address.
        /// </summary>
        SPMSFolderFileAccesssor(string host, int port, ScorpioServerFile folder)
        {
            _host = host;
            _port = port;
            _fullName = folder.FullName;
            _name = folder.Name;
        }

        public void SetStreamSocket(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public string MediaFolderPath => _fullName ?? "";
        /// <summary>
        /// The root has no folder name, so it shows the host instead.
        /// </summary>
        public string MediaItemName => _name ?? _host;
        public bool IsFolder => true;

        /// <summary>
        /// A new connection is opened for each listing and disposed once the answer is in, so no
        /// reader state carries over between listings.
        /// </summary>
        async Task<ScorpioServerFile[]> ListAsync(string op)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_host, _port);
            return await ScorpioSocketService.ListAsync(client, op, _fullName);
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            // The cast holds because FuncNamedStream returns a ScorpioMediaFile, which implements
            // IMediaFileItem.
            return (await ListAsync("files")).Select(c => (IMediaFileItem)FuncNamedStream(c, _host, _port)).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            // The "@" test is applied to FullName, not to Name. A folder whose path starts with
            // "@" is hidden, while one whose path starts otherwise is listed even if its name
            // starts with "@".
            return (await ListAsync("folders")).Where(c => !c.FullName.StartsWith("@"))
                .Select(c => new SPMSFolderFileAccesssor(_host, _port, c)).ToArray();
        }

        /// <summary>
        /// A playable stream of the file, read from the server at host and port.
        /// </summary>
        public static object FuncNamedStream(IScorpioServerFile file, string host, int port)
        {
            return new ScorpioMediaFile(file, host, port);
        }

        class ScorpioMediaFile : ScorpioNamedStream2, IMediaFileItem
        {
            public ScorpioMediaFile(IScorpioServerFile file, string host, int port) : base(file, host, port)
            {
                // Only a ScorpioServerFile carries a size. Any other IScorpioServerFile leaves
                // Size null, and MediaFileSize then reads 0.
                Size = (ulong?)(file as ScorpioServerFile)?.Size;
            }

            public string MediaItemName => Name;
            public bool IsFolder => false;
            public long MediaFileSize => (long)Size.GetValueOrDefault();
        }
    }
}
