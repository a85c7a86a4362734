/*
 * Browses an SMB2 server as a tree of media folders. Each instance stands for one location:
 * TreeConnectPath holds the share name and Path the folder segments below it. EnsureClient fills
 * both from the "Path" pair, along with the client, the first time a listing is requested.
 * GetMediaFolderItemsAsync lists shares at the top level, or subfolders inside a share, and
 * returns child instances that reuse the same client and pairs. GetMediaFileItemsAsync returns
 * SMB2NamedStream items whose delegate opens the file handle only when asked, and both listings
 * run the blocking SMB calls on a separate task.
 */
using SMBLibrary;
using SMBLibrary.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SMB2FolderFileAccesssor : IFolderFileAccesssor
    {
        /// <summary>
        /// Connection settings handed to every child, so all of them describe the same server.
        /// </summary>
        private readonly Dictionary<string, string> pairs;

        public SMB2FolderFileAccesssor(Dictionary<string, string> pairs)
        {
            this.pairs = pairs;
        }
        /// <summary>
        /// Joins share and segments with '/', dropping empty parts; e.g. share "media" and Path
        /// ["music", "jazz"] give "media/music/jazz".
        /// </summary>
        public string MediaFolderPath => string.Join("/", dalnefen.Toolkit.Extension.AsIEnumerableEX(this.TreeConnectPath).Concat(this.Path ?? []).Where(c => c.IsNotEmptyItems()));

        public string MediaItemName => this.Name;

        public string FilePath { get; set; }

        public bool IsFolder => true;

        public Task<IMediaFileItem> GetMediaFileItemAsync()
        {
            return Task.FromResult<IMediaFileItem>(null);
        }

        /// <summary>
        /// Acts only while Client is null. Children built by the listing methods are given the
        /// parent's client, so for them this does nothing and their assigned TreeConnectPath and
        /// Path stay. Example: a "Path" of "\media\music\jazz\" is trimmed and normalised to
        /// "media/music/jazz", giving share "media" and Path ["music", "jazz"].
        /// </summary>
        void EnsureClient()
        {
            if (this.Client == null)
            {
                this.Client = SMB2ClientPortable.CreateClient(this.pairs);
                var paths = this.pairs?.TryGetValue(nameof(this.Path))?.Trim(['/']).Trim(['\\']).Replace('\\', '/').Split('/').ToArray();
                this.TreeConnectPath = paths?.FirstOrDefault();
                this.Path = paths?.Skip(1).ToArray();
            }
        }
        public SMB2Client Client { get; set; }
        public string TreeConnectPath { get; set; }
        public string[] Path { get; set; }
        /// <summary>
        /// Backslash-joined form of Path relative to the share; empty when there are no segments,
        /// which addresses the share root.
        /// </summary>
        public string _currentPath => this.Path.IsEmptyItems() ? string.Empty : string.Join("\\", this.Path);
        /// <summary>
        /// The last segment names the folder; a share-level instance has no Path and so takes the
        /// share name.
        /// </summary>
        public string Name => this.Path?.LastOrDefault() ?? this.TreeConnectPath;

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            this.EnsureClient();

            // Files are listed only inside a share; an instance with no share returns an empty
            // list.
            if (this.TreeConnectPath.IsNotEmptyItems())
            {
                return await Task.Factory.StartNew(() =>
                {
                    // Item1 holds the directory entries and Item2 the file store for the share;
                    // unlike the folder listing, this store is not disconnected, because every
                    // returned stream reads through it.
                    var result = SMB2ClientPortable.GetFiles(this.Client, this.TreeConnectPath, this._currentPath);
                    if (result.Item1.IsNotEmptyItems())
                    {
                        return result.Item1.Where(c => SMB2ClientPortable.IsFile(c)).ToArray().Select(c => new SMB2NamedStream(
                            new SMBFileStoreWrapper(result.Item2),
                            c.EndOfFile,
                            c.FileName,
                            () =>
                            {
                                // The file name is prefixed with the folder segments joined by
                                // backslashes, e.g. Path ["music"] and "a.mp3" give "music\a.mp3".
                                // The handle is opened for reading with shared read access, and
                                // any status other than success yields null.
                                if (result.Item2.CreateFile(out var fileHandle, out var fileStatus, this.Path.IsEmptyItems() ? c.FileName : string.Join("\\", this.Path.Concat(dalnefen.Toolkit.Extension.AsIEnumerableEX(c.FileName))), AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Normal, ShareAccess.Read,
                                        CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null) == NTStatus.STATUS_SUCCESS)
                                {
                                    return fileHandle;
                                }
                                return null;
                            })).ToList();
                    }
                    return null;
                });
            }
            else
            {
                return [];
            }
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            this.EnsureClient();

            return await Task.Factory.StartNew(() =>
            {
                // At the server top level the shares become children, each with only its share
                // name and the shared client set.
                if (this.TreeConnectPath.IsEmptyItems())
                {
                    var shares = this.Client.ListShares(out var shareStatus);
                    if (shares.IsNotEmptyItems())
                    {
                        return shares.Select(c => new SMB2FolderFileAccesssor(this.pairs)
                        {
                            TreeConnectPath = c,
                            Client = this.Client,
                        }).ToArray();
                    }
                }
                else
                {
                    var result = SMB2ClientPortable.GetFiles(this.Client, this.TreeConnectPath, this._currentPath);
                    // Folders need no open store, so the tree connection is released at once.
                    result.Item2?.Disconnect();
                    if (result.Item1.IsNotEmptyItems())
                    {
                        // Children keep the share and extend Path by one segment, built as a new
                        // array so siblings do not share it.
                        return result.Item1.Where(c => SMB2ClientPortable.IsFolder(c)).Select(c => new SMB2FolderFileAccesssor(this.pairs)
                        {
                            TreeConnectPath = this.TreeConnectPath,
                            Client = this.Client,
                            Path = (this.Path ?? []).Concat(dalnefen.Toolkit.Extension.AsIEnumerableEX(c.FileName)).ToArray(),
                        }).ToArray();
                    }
                }
                // Reached when the server lists no shares or the folder has no entries; callers
                // get null here, not an empty list.
                return null;
            });
        }
    }
}
