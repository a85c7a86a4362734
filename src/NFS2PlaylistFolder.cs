/*
 * Adapts an NFS2FolderFileAccesssor to the player's IPlayListFolder contract, so an NFS folder can
 * be browsed as a playlist tree. Identity properties read straight through to the accessor, and
 * the three flag properties are plain storage set by callers. Each listing call queries the
 * accessor again, returning file items as streams and folder items as new NFS2PlaylistFolder
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class NFS2PlaylistFolder : IPlayListFolder
    {
        /// <summary>
        /// Every path, name and listing comes from this accessor, which is only assigned in the
        /// constructor.
        /// </summary>
        NFS2FolderFileAccesssor accessor;
        public bool IsRoot { get; set; }
        public NFS2PlaylistFolder(NFS2FolderFileAccesssor access)
        {
            this.accessor = access;
        }
        public ContentSource ContentSource => ContentSource.NFS;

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
            // Re-lists the whole folder on each call and matches by ordinal, case-sensitive name;
            // a null listing or no match yields null.
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Items that are not INamedRandomAccessStream are dropped, so the result can be
                // empty even when the source listing was not.
                return items.OfType<INamedRandomAccessStream>().ToArray();
            }
            return null;
        }


        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var items = await accessor.GetMediaFolderItemsAsync();
            if (items.IsNotEmptyItems())
            {
                return items.OfType<NFS2FolderFileAccesssor>().Select(c => new NFS2PlaylistFolder(c)).ToArray();
            }
            return null;
        }
    }
}
