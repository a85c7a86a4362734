/*
 * Adapts an IPTVFolderFileAccesssor to IPlayListFolder. The URL constructor builds the root
 * accessor, and the other constructor wraps the child accessors found while browsing. Names and
 * paths come from the accessor. GetFilesAsync keeps the items that implement
 * INamedRandomAccessStream, and GetPlaylistSubFoldersAsync turns each child accessor into a nested
 * IPTVPlaylistFolder. Both give null when the accessor returns nothing, per IsNotEmptyItems.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class IPTVPlaylistFolder : IPlayListFolder
    {
        IPTVFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }
        public IPTVPlaylistFolder(string url)
        {
            // Creating the accessor here does not fetch anything yet; listing starts at the first
            // Get call.
            accessor = new IPTVFolderFileAccesssor(url);
        }
        public IPTVPlaylistFolder(IPTVFolderFileAccesssor access)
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
            // Runs the full listing again and returns the first exact Name match.
            return items?.FirstOrDefault(c => c.Name == name);
        }
        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {


            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                List<INamedRandomAccessStream> data = new List<INamedRandomAccessStream>();
                // Non-stream items are skipped, so an accessor that returns only folders produces
                // an empty list, not null.
                foreach (var item in items)
                {
                    if (item is INamedRandomAccessStream stream)
                    {
                        data.Add(stream);
                    }
                }
                return data;
            }
            return null;
        }
        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var items = await accessor.GetMediaFolderItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Children of other types are ignored.
                return items.OfType<IPTVFolderFileAccesssor>().Select(c => new IPTVPlaylistFolder(c)).ToArray();

            }
            return null;
        }
    }
}
