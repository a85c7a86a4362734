/*
 * Adapts a DynamicFolderFileAccesssor to IPlayListFolder: Name, Source and the path properties all
 * read straight from the accessor. GetFilesAsync keeps the accessor's items that implement
 * INamedRandomAccessStream, and GetPlaylistSubFoldersAsync wraps each child accessor in a new
 * DynamicPlaylistFolder, so browsing walks the accessor tree one level per call. When the accessor
 * returns nothing, per IsNotEmptyItems, both methods give null rather than an empty list.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class DynamicPlaylistFolder : IPlayListFolder
    {
        /// <summary>
        /// Supplies every listing and name; either constructor sets it.
        /// </summary>
        DynamicFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }
        public DynamicPlaylistFolder(Dictionary<string, string> pairs)
        {
            accessor = new DynamicFolderFileAccesssor(pairs);
        }
        public DynamicPlaylistFolder(DynamicFolderFileAccesssor access)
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
            // Re-queries the accessor on each call and returns the first item whose Name matches
            // exactly.
            return items?.FirstOrDefault(c => c.Name == name);
        }
        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {


            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                List<INamedRandomAccessStream> data = new List<INamedRandomAccessStream>();
                // Items of any other type are skipped, so the list can be empty even when the
                // accessor returned items.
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
                // Only children that are themselves accessors become subfolders; other items are
                // ignored here.
                return items.OfType<DynamicFolderFileAccesssor>().Select(c => new DynamicPlaylistFolder(c)).ToArray();

            }
            return null;
        }
    }
}
