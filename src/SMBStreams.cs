/*
 * Reads a file over SMB through a small wrapper of the file store, so the stream does not depend
 * on the library's concrete store type. NTStatusWrapper carries the library's NTStatus back from
 * ReadFile and converts implicitly from it. SeekableSMB2Stream owns the handle it is given: each
 * Read requests one chunk at the current position, and disposal closes the handle.
 */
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
    public class SeekableSMB2Stream : ReadOnlySeekableStream
    {
        readonly ISMBFileStoreWrapper _store;
        readonly object _handle;
        readonly long _length;

        public SeekableSMB2Stream(ISMBFileStoreWrapper store, long length, string name, object handle)
        {
            _store = store;
            _length = length;
            Name = name;
            _handle = handle ?? throw new IOException($"{name} could not be opened");
        }

        public string Name { get; }
        public override long Length => _length;

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Each call reads at most one chunk, bounded by the caller's count, the store's
            // MaxReadSize and the bytes left; e.g. a count of 1048576, a MaxReadSize of 65536 and
            // 10000 bytes left gives 10000.
            count = (int)Math.Min(Math.Min(count, _store.MaxReadSize), _length - Position);
            if (count <= 0)
            {
                return 0;
            }
            // End of file reads as 0 bytes, the same as reaching Length. Any other failing status
            // becomes an IOException naming the file and the status.
            var status = _store.ReadFile(out var data, _handle, Position, count).Status;
            if (status == NTStatus.STATUS_END_OF_FILE)
            {
                return 0;
            }
            if (status != NTStatus.STATUS_SUCCESS)
            {
                throw new IOException($"{Name}: {status}");
            }
            Array.Copy(data, 0, buffer, offset, data.Length);
            Position += data.Length;
            return data.Length;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _store.CloseFile(_handle);
            }
            base.Dispose(disposing);
        }
    }
}
