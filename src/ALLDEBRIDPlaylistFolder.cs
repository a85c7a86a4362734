/*
 * Presents an ALLDEBRID folder accessor as a playlist folder. The accessor supplies the name, the
 * path and the child items. This class turns file items into HTTP streams and folder items into
 * nested playlist folders. Each file stream is given no URL up front and gets its download link
 * through a callback, so listing a folder fetches no links. Both listing methods return null
 * instead of a list when IsNotEmptyItems rejects what the accessor returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class DeleteItems
    {
        public string[] Files { get; set; }
        public string[] Folders { get; set; }
    }

    public class ALLDEBRIDPlaylistFolder : IPlayListFolder
    {
        /// <summary>
        /// Every property except IsRoot and CacheImageAllLoadCompleted forwards to this accessor,
        /// and both listings query it.
        /// </summary>
        private ALLDEBRIDFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }

        public ALLDEBRIDPlaylistFolder(string clientId, string apiKey, string path)
        {
            accessor = new ALLDEBRIDFolderFileAccesssor(clientId, apiKey, path);
        }
        /// <summary>
        /// GetPlaylistSubFoldersAsync uses this to wrap the child accessors it gets back, without
        /// needing credentials again.
        /// </summary>
        public ALLDEBRIDPlaylistFolder(ALLDEBRIDFolderFileAccesssor access)
        {
            accessor = access;
        }

        public ContentSource ContentSource => ContentSource.ALLDEBRID;

        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.Name;

        public string MediaFolderPath => accessor.MediaFolderPath;

        public string MediaItemName => accessor.MediaItemName;

        public bool IsFolder => accessor.IsFolder;

        public bool CacheImageAllLoadCompleted { get; set; }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            // Lists the whole folder and takes the first file whose name matches exactly, with
            // case counting. Returns null when nothing matches or when the listing itself is null.
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var playItems = await this.accessor.GetMediaFileItemsAsync();

            if (playItems.IsNotEmptyItems())
            {
                List<HttpNamedStream> lists = new List<HttpNamedStream>();
                foreach (var item in playItems)
                {
                    // An item is kept only if it offers a download link, is a named stream and has
                    // a known size. Items that fail any check are skipped, so the list can come
                    // back empty even when the accessor returned items.
                    if (item is IHasDownloadLink dLink && item is INamedRandomAccessStream play && play.Size is ulong size)
                    {
                        // The URL argument is null, and UrlCallback supplies the link instead by
                        // calling the item's GetDownloadLinkAsync.
                        lists.Add(new HttpNamedStream(null, size, play.Name)
                        {
                            UrlCallback = async () =>
                            {
                                return await dLink.GetDownloadLinkAsync();
                            }
                        });
                    }
                }
                return lists;
            }
            return null;
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var subFolders = await this.accessor.GetMediaFolderItemsAsync();
            if (subFolders.IsNotEmptyItems())
            {
                // Only children that are ALLDEBRID accessors become subfolders, and any others are
                // dropped.
                return subFolders.OfType<ALLDEBRIDFolderFileAccesssor>().Select(c => new ALLDEBRIDPlaylistFolder(c)).ToArray();
            }
            return null;
        }
    }
}
