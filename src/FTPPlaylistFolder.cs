/*
 * Adapts an FTPFolderFileAccesssor to IPlayListFolder by forwarding Name, Source and the path
 * properties to it. Files are the accessor's items that implement INamedRandomAccessStream, and
 * each child FTPFolderFileAccesssor becomes a nested FTPPlaylistFolder. An empty result from the
 * accessor yields null. ContentSource reports DynamicSource, the same value as the dynamic and
 * IPTV folders.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class FTPPlaylistFolder : IPlayListFolder
    {
        /// <summary>
        /// The only source of data; the sole constructor requires it.
        /// </summary>
        FTPFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }
        public FTPPlaylistFolder(FTPFolderFileAccesssor access)
        {
            accessor = access;
        }

        public ContentSource ContentSource => ContentSource.DynamicSource;
        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.MediaItemName;
        public string MediaFolderPath => accessor.MediaFolderPath;
        public string MediaItemName => accessor.MediaItemName;
        public bool IsFolder => accessor.IsFolder;

        public bool CacheImageAllLoadCompleted { get; set; }
        public bool HasSubFolder { get; set; }
        public bool HasSubFolderAndHasFiles { get; set; }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            var items = await GetFilesAsync();
            // Each lookup repeats the full file listing through the accessor.
            return items?.FirstOrDefault(c => c.Name == name);
        }
        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {


            var item = await accessor.GetMediaFileItemsAsync();
            if (item.IsNotEmptyItems())
            {
                // Items that are not streams are dropped.
                return item.OfType<INamedRandomAccessStream>().ToArray();
            }
            return null;
        }
        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var item = await accessor.GetMediaFolderItemsAsync();
            if (item.IsNotEmptyItems())
            {
                // Wraps each child accessor so the tree can be browsed level by level.
                return item.OfType<FTPFolderFileAccesssor>().Select(c => new FTPPlaylistFolder(c)).ToArray();

            }
            return null;
        }
    }
}
