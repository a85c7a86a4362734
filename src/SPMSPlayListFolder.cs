/*
 * Browses a media server over TCP. RemoteName and Port, set directly or through SetStreamSocket,
 * locate the server. Each call to GetFileAsync, GetFilesAsync or GetPlaylistSubFoldersAsync opens
 * a new TcpClient, stores it in _source, and passes it to ScorpioSocketService. A root folder asks
 * for the server's top-level files or folders, and any other folder passes itself to the service.
 * Files become ScorpioNamedStream2 objects carrying the host and port; child folders copy the
 * endpoint, FullName and Name.
 */
using dalnefen.ScorpioPlayer.Core;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using dalnefen.Toolkit14;
using Lookup.Services;

namespace dalnefen.Toolkit14
{
    public class SPMSPlayListFolder : IScorpioServerFolder
    {
        /// <summary>
        /// Replaced by a new connection on every listing call. Source exposes the latest one, which
        /// is null before the first call.
        /// </summary>
        public TcpClient _source;

        public string Name { get; set; }

        public bool IsRoot { get; set; }

        public ContentSource ContentSource => ContentSource.SPMS;

        public object Source => _source;

        public bool CacheImageAllLoadCompleted { get; set; }
        public string FullName { get; set; }
        public bool HasSubFolder { get; set; }
        public bool HasSubFolderAndHasFiles { get; set; }
        public string RemoteName { get; set; }
        public int Port { get; set; }

        public void SetStreamSocket(string remoteName, int port)
        {
            RemoteName = remoteName;
            Port = port;
        }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            _source = new TcpClient();
            // Connect is synchronous, so an unreachable host throws to the caller before any
            // await.
            _source.Connect(this.RemoteName, Port);

            // Finds the file by exact name in a full listing. Returns null when the listing is
            // null or has no match.
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            _source = new TcpClient();
            _source.Connect(this.RemoteName, Port);

            if (IsRoot)
            {
                var medias = await ScorpioSocketService.GetFilesAsync(_source);

                if (medias.IsNotEmptyItems())
                {
                    // Null entries are dropped. Each stream receives RemoteName and Port rather
                    // than this connection.
                    return new List<INamedRandomAccessStream>(medias.Where(c => c != null).Select(c => new ScorpioNamedStream2(c, RemoteName, Port)));
                }
            }
            else
            {
                var medias = await ScorpioSocketService.OpenFolderAsync(_source, this);

                if (medias.IsNotEmptyItems())
                {
                    return new List<INamedRandomAccessStream>(medias.Where(c => c != null).Select(c => new ScorpioNamedStream2(c, RemoteName, Port)));
                }
            }

            // Empty or missing results from either branch return null.
            return null;
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            _source = new TcpClient();
            _source.Connect(this.RemoteName, Port);

            if (IsRoot)
            {
                var folders = await ScorpioSocketService.GetFoldersAsync(_source);

                if (folders.IsNotEmptyItems())
                {
                    // Folders whose FullName starts with "@" are excluded. Children are never root
                    // and inherit the endpoint.
                    return folders.Where(c => !c.FullName.StartsWith("@")).Select(c => new SPMSPlayListFolder() { FullName = c.FullName, Name = c.Name, RemoteName = RemoteName, Port = Port }).ToList();
                }
            }
            else
            {
                var medias = await ScorpioSocketService.GetSubFolderAsync(_source, this);

                if (medias.IsNotEmptyItems())
                {
                    return medias.Where(c => !c.FullName.StartsWith("@")).Select(c => new SPMSPlayListFolder() { FullName = c.FullName, Name = c.Name, RemoteName = RemoteName, Port = Port }).ToList();
                }
            }

            return null;
        }
    }
}
