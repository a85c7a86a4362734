/*
 * Presents an SMB share folder, reached through SMBLibrary, as a playlist folder. A folder with no
 * TreeConnectPath lists the server's shares as child folders. A folder that has a share lists the
 * files and subfolders of that share at the path built from Path. The client is created on first
 * use from the connection pairs by EnsureClient and handed to every child, so children built here
 * reuse the same client. Listing runs on a background task through SMB2ClientPortable.GetFiles,
 * which returns the entries together with the file store they came from.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit;
using dalnefen.Toolkit14;
using SMBLibrary;
using SMBLibrary.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SMB2PlayListFolder : IPlayListFolder
    {
        /// <summary>
        /// Connection settings, passed unchanged to every child folder and used by EnsureClient to
        /// build a client when none has been assigned.
        /// </summary>
        readonly Dictionary<string, string> pairs;
        public SMB2PlayListFolder(Dictionary<string, string> pairs)
        {
            this.pairs = pairs;
        }
        public ContentSource ContentSource => ContentSource.SMB;

        public object Source => pairs;

        public bool CacheImageAllLoadCompleted { get; set; }
        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return await Task.FromResult((INamedRandomAccessStream)null);
        }

        /// <summary>
        /// Joins the path segments with backslashes, so ["Music","Jazz"] gives "Music\Jazz". An
        /// empty Path gives "", the root of the share.
        /// </summary>
        public string _currentPath => Path.IsNotEmptyItems() ? String.Join(@"\", Path) : String.Empty;

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            EnsureClient();
            // Without a share there is nothing to list files from, so this folder returns an empty
            // array rather than null.
            if (TreeConnectPath.IsNotEmptyItems())
            {
                var files = await Task.Factory.StartNew<IReadOnlyList<INamedRandomAccessStream>>(() => 
                {
                    // Item1 holds the directory entries and Item2 the store they came from. The
                    // store is captured by every stream built below, which opens its file through
                    // it later.
                    var result = SMB2ClientPortable.GetFiles(Client, TreeConnectPath, _currentPath);

                    if (result.Item1.IsNotEmptyItems())
                    {
                        // Only file entries become streams, each carrying its size from EndOfFile.
                        // Opening is deferred: the factory opens Path plus the file name
                        // read-only, for sequential reading, with read sharing. For example, Path
                        // ["Music"] and "a.mp3" give "Music\a.mp3". The factory yields null when
                        // the open status is not success.
                        return result.Item1.Where(c => SMB2ClientPortable.IsFile(c)).ToArray().Select(c => new SMB2NamedStream(new SMBFileStoreWrapper(result.Item2), c.EndOfFile, c.FileName, () =>
                        {
                            var status = result.Item2.CreateFile(out var file, out var fileStatus, String.Join(@"\", (Path ?? Array.Empty<string>()).Concat(c.FileName.AsIEnumerableEX())), AccessMask.GENERIC_READ, SMBLibrary.FileAttributes.Normal, ShareAccess.Read, CreateDisposition.FILE_OPEN, CreateOptions.FILE_SEQUENTIAL_ONLY, null);

                            if (status == NTStatus.STATUS_SUCCESS)
                            {
                                return file;
                            }

                            return null;
                        })).ToList();
                    }

                    // An empty listing yields null here, while a missing share yields an empty
                    // array above.
                    return null;
                });

                return files;
            }

            return Array.Empty<INamedRandomAccessStream>();
        }

        public SMB2Client Client { get; set; }
        public string TreeConnectPath { get; set; }
        public string[] Path { get; set; }
        /// <summary>
        /// Uses the last path segment. When Path is null or empty it falls back to the share name,
        /// which is itself null for the server root.
        /// </summary>
        public string Name => Path?.LastOrDefault() ?? (TreeConnectPath);

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            EnsureClient();
            var currentPath = _currentPath;

            var folders = await Task.Factory.StartNew<IReadOnlyList<IPlayListFolder>>(() =>
            {
                if (TreeConnectPath.IsEmptyItems())
                {
                    // With no share chosen, the children are the server's shares. Each is a new
                    // folder that shares this client and has Path unset. The status out-parameter
                    // is not examined.
                    var shares = Client.ListShares(out var result);

                    if (shares.IsNotEmptyItems())
                    {
                        return shares.Select(c =>
                        {
                            return new SMB2PlayListFolder(pairs)
                            {
                                TreeConnectPath = c,
                                Client = Client
                            };
                        }).ToArray();
                    }
                }
                else
                {
                    // Lists the share at the path captured before the task started.
                    var listing = SMB2ClientPortable.GetFiles(Client, TreeConnectPath, currentPath);
                    // Folders need no open store, so the tree connection is released at once.
                    listing.Item2?.Disconnect();

                    if (listing.Item1.IsNotEmptyItems())
                    {
                        // Only folder entries become children. Each keeps the same share and
                        // client and has a Path one segment longer.
                        return listing.Item1.Where(c => SMB2ClientPortable.IsFolder(c)).Select(c =>
                        {
                            return new SMB2PlayListFolder(pairs)
                            {
                                TreeConnectPath = TreeConnectPath,
                                Client = Client,
                                Path = (Path ?? Array.Empty<string>()).Concat(c.FileName.AsIEnumerableEX()).ToArray()
                            };
                        }).ToArray();
                    }
                }

                // Reached when there are no shares or no entries, so callers receive null.
                return null;
            });

            return folders;
        }

        /// <summary>
        /// Both listing methods call this first, so a folder built only from the pairs connects
        /// when first listed.
        /// </summary>
        private void EnsureClient()
        {
            if (Client == null)
            {
                Client = SMB2ClientPortable.CreateClient(pairs);
            }
        }
    }
}
