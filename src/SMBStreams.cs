using SMBLibrary;
using System;
using System.IO;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// The part of an SMB file store that reading a file needs.
    /// </summary>
    public interface ISMBFileStoreWrapper
    {
        uint MaxReadSize { get; }
        NTStatusWrapper ReadFile(out byte[] data, object handle, long offset, int maxCount);
        void CloseFile(object handle);
    }

    public readonly struct NTStatusWrapper
    {
        public NTStatusWrapper(NTStatus status)
        {
            Status = status;
        }

        public NTStatus Status { get; }

        public static implicit operator NTStatusWrapper(NTStatus status)
        {
            return new NTStatusWrapper(status);
        }
    }

    /// <summary>
    /// A seekable read-only stream over an opened SMB2 file, read in chunks of the store's largest
    /// read; the handle is closed when the stream is disposed.
    /// </summary>
    public class SeekableSMB2Stream : Stream
    {
        readonly ISMBFileStoreWrapper _store;
        readonly object _handle;
        readonly long _length;
        long _position;

        public SeekableSMB2Stream(ISMBFileStoreWrapper store, long length, string name, object handle)
        {
            _store = store;
            _length = length;
            Name = name;
            _handle = handle ?? throw new IOException($"{name} could not be opened");
        }

        public string Name { get; }
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set => _position = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = (int)Math.Min(Math.Min(count, _store.MaxReadSize), _length - _position);
            if (count <= 0)
            {
                return 0;
            }
            var status = _store.ReadFile(out var data, _handle, _position, count).Status;
            if (status == NTStatus.STATUS_END_OF_FILE)
            {
                return 0;
            }
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw new IOException($"{Name}: {status}");
            }
            Array.Copy(data, 0, buffer, offset, data.Length);
            _position += data.Length;
            return data.Length;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
            {
                return Position = offset;
            }
            if (origin == SeekOrigin.Current)
            {
                return Position = _position + offset;
            }
            return Position = _length + offset;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _store.CloseFile(_handle);
            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
