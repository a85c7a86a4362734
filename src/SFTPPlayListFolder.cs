/*
 * Browses an SFTP server as a playlist tree using SSH.NET. Each instance holds one directory entry
 * and a shared SftpClient, which is passed on to every child folder and file stream it creates.
 * Listings connect the client if needed, then list the entry's path, or RootPath when there is no
 * entry, skipping dot-prefixed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class SFTPPlayListFolder : IPlayListFolder
    {
        SftpFile _sftpFile;
        SftpClient _client;
        public bool IsRoot { get; set; }
        public string RootPath { get; set; }
        /// <summary>
        /// A null sftpFile is accepted; Name is then null and listings fall back to RootPath.
        /// </summary>
        public SFTPPlayListFolder(SftpFile sftpFile, SftpClient client)
        {
            _client = client;
            _sftpFile = sftpFile;
            var name = _sftpFile?.Name;
            if (name.IsNotEmptyItems())
            {
                // Trims one trailing slash, so an entry named "music/" is shown as "music".
                if (name.EndsWith("/"))
                {
                    name = name.Substring(0, name.Length - 1);
                }
            }
            this.Name = name;
        }
        public ContentSource ContentSource => ContentSource.SFTP;

        public object Source => _sftpFile;

        public string Name { get; private set; }

        public bool CacheImageAllLoadCompleted
        {
            get;set;
        }

        public bool HasSubFolder
        {
            get;set;
        }

        public bool HasSubFolderAndHasFiles
        {
            get;set;
        }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return await Task.FromResult<INamedRandomAccessStream>(null);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            // Connects lazily on first use; the same check runs before every listing because the
            // client is shared with children and streams.
            if (!_client.IsConnected)
            {
                _client.Connect();
            }
            // ListDirectory blocks and no await follows, so this method completes synchronously;
            // the dot filter also hides the "." and ".." entries.
            var items = _client.ListDirectory(_sftpFile?.FullName ?? this.RootPath)
                .Where(c => !c.Name.StartsWith("."))
                .Where(c => c.IsRegularFile)?
                .Select(c => new SftpNamedStream((SftpFile)c, _client)).ToList();
            if (items.IsNotEmptyItems())
            {
                return items;
            }
            return null;
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            if (!_client.IsConnected)
            {
                _client.Connect();
            }
            var items = _client.ListDirectory(_sftpFile?.FullName ?? this.RootPath)
                .Where(c => !c.Name.StartsWith("."))
                .Where(c => c.IsDirectory)?
                .Select(c => new SFTPPlayListFolder((SftpFile)c, _client)).ToList();
            if (items.IsNotEmptyItems())
            {
                return items;
            }
            return null;
        }
    }
}
