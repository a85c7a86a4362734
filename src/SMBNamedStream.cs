/*
 * Wraps a SharpCifs SMB1 file as a named media item. The name is captured once at construction,
 * while IsFolder queries the file on every access. OpenReadAsync awaits the library's input stream
 * and hands it back inside the stream holder.
 */
using dalnefen.ScorpioPlayer.Core;
using SharpCifs.Smb;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SMBNamedStream : INamedRandomAccessStream, IMediaFileItem
    {
        private readonly SmbFile _smbFile;
        private readonly string _name;
        /// <summary>
        /// This class never sets Size, so unless a caller assigns it, Size stays null and this
        /// returns 0.
        /// </summary>
        public long MediaFileSize => (long)(Size.GetValueOrDefault());
        public string MediaItemName => Name;
        public bool IsFolder => _smbFile.IsDirectory();

        public ContentSource ContentSource => ContentSource.SMB1;

        public bool IsAvailable => true;

        public object Source => _smbFile;
        public ulong? Size { get; set; }

        public SMBNamedStream(SmbFile smbFile)
        {
            _smbFile = smbFile;
            _name = smbFile.GetName();
        }

        public string Name => _name;

        public string FileType => new FileInfo(Name).Extension;

        public string ContentType => FileType.GetContentType();

        public string DisplayName => Path.GetFileNameWithoutExtension(Name);
        public object Parent { get; set; }

        public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {
            // Each call opens a new input stream from the file.
            var stream = await _smbFile.GetInputStreamAsync();

              return new IRandomAccessStreamOrNetStream()
              {
                  Stream = stream
              };
        }

        public async Task<object> OpenReadObjectAsync()
        {
            return await OpenReadAsync();
        }
    }
}
