/*
 * Describes one file on an SMB2 share as a named, sized media item and opens it as a seekable
 * stream. The handle callback runs on each OpenReadAsync call, so each new SeekableSMB2Stream gets
 * whatever handle the callback yields at that moment, together with the shared file-store wrapper.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SMB2NamedStream : INamedRandomAccessStream, IMediaFileItem
    {
        private readonly ISMBFileStoreWrapper _smbFile;
        private readonly string _name;
        private readonly Func<object> handle;
        public object Parent { get; set; }

        public ContentSource ContentSource => ContentSource.SMB;

        public bool IsAvailable => true;

        public object Source => _smbFile;
        public ulong? Size { get; set; }

        public SMB2NamedStream(ISMBFileStoreWrapper smbFile, long size, string filename, Func<object> handleCallback)
        {
            _smbFile = smbFile;
            _name = filename;
            this.handle = handleCallback;
            Size = (ulong)size;
        }

        public string Name => _name;

        /// <summary>
        /// The extension keeps its leading dot: "clip.mkv" gives ".mkv", and GetContentType
        /// receives that value.
        /// </summary>
        public string FileType => new FileInfo(Name).Extension;

        public string ContentType => FileType.GetContentType();

        public string DisplayName => Path.GetFileNameWithoutExtension(Name);

        /// <summary>
        /// A null Size reads as 0.
        /// </summary>
        public long MediaFileSize => (long)(Size.GetValueOrDefault());

        public string MediaItemName => Name;

        public bool IsFolder => false;

        public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {

            // The length and name come from this item; a null callback passes a null handle.
            var f = new SeekableSMB2Stream(_smbFile, this.MediaFileSize, this.Name, handle?.Invoke());

            return new IRandomAccessStreamOrNetStream()
            {
                Stream = f
            };
        }

        public async Task<object> OpenReadObjectAsync()
        {
            return await OpenReadAsync();
        }
    }
}
