/*
 * Exposes a file listed over SFTP as a named stream source. Reads go through the SftpClient passed
 * in, which must be connected when OpenReadAsync runs.
 */
using dalnefen.ScorpioPlayer.Core;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using SharpCifs.Smb;
using System.IO;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SftpNamedStream : INamedRandomAccessStream
    {
        private readonly SftpFile _sftpFile;
        private readonly string _name;
        private readonly SftpClient _client;

        public ContentSource ContentSource => ContentSource.Sftp;
        public bool IsAvailable => true;
        /// <summary>
        /// No underlying object is exposed, unlike the SMB variants.
        /// </summary>
        public object Source => null;

        public ulong? Size { get; set; }

        public string FileType => new FileInfo(Name).Extension;

        public string ContentType => FileType.GetContentType();

        public string DisplayName => Path.GetFileNameWithoutExtension(Name);

        public SftpNamedStream(SftpFile sftpFile, SftpClient client)
        {
            _sftpFile = sftpFile;
            _client = client;
            _name = sftpFile.Name;
        }

        public string Name => _name;
        public object Parent { get; set; }

        public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {
            // Opens the file by its full remote path rather than by Name, which holds only the
            // last path segment.
            var stream = _client.OpenRead(this._sftpFile.FullName);

            return new IRandomAccessStreamOrNetStream()
            {
                Stream = stream
            };
        }
    }
}
