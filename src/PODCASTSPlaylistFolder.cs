/*
 * Wraps a PODCASTSFolderFileAccesssor as an IPlayListFolder; the accessor is either created from a
 * URL or handed in for a child folder. Paths and names are read through from the accessor, and the
 * flag properties are caller-set storage. Listings are fetched from the accessor on each call.
 * File items that are INamedRandomAccessStream are returned as they are, and folder items become
 * new PODCASTSPlaylistFolder instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class PODCASTSPlaylistFolder : IPlayListFolder
    {
        PODCASTSFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }
        /// <summary>
        /// Root entry point: the accessor is created from the URL alone, with no credentials.
        /// </summary>
        public PODCASTSPlaylistFolder(string url)
        {
            accessor = new PODCASTSFolderFileAccesssor(url);
        }

        public PODCASTSPlaylistFolder(PODCASTSFolderFileAccesssor access)
        {
            this.accessor = access;
        }
        public ContentSource ContentSource => ContentSource.ONEDRIVE;

        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.MediaItemName;
        public string MediaFolderPath => accessor.MediaFolderPath;

        public string MediaItemName => accessor.MediaItemName;

        public bool IsFolder => accessor.IsFolder;
        public bool CacheImageAllLoadCompleted
        {
            get;set;
        }

        public bool HasSubFolder
        {
            get;set;
        }

        public bool HasSubFolderAndHasFiles
        {
            get;set;
        }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            // Repeats the full file listing for every lookup; returns null when the listing is
            // null or when no item's Name equals name exactly.
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                var fl = new List<INamedRandomAccessStream>();
                foreach (var item in items)
                {
                    if (item is INamedRandomAccessStream i)
                    {
                        fl.Add(i);
                    }
                }
                return fl;
            }
            return null;
        }



        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var items = await accessor.GetMediaFolderItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Only children that are PODCASTSFolderFileAccesssor become subfolders; any other
                // folder items are skipped.
                return items.OfType<PODCASTSFolderFileAccesssor>().Select(c => new PODCASTSPlaylistFolder(c)).ToArray();
            }
            return null;
        }
    }
}
