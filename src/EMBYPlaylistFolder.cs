/*
 * Presents a media-server library as a playlist folder tree tagged with the EMBY content source.
 * Every query goes through one JellyfinFolderFileAccesssor. File listings keep only items that are
 * playable streams. Each accessor returned as a folder entry is wrapped in a new
 * EMBYPlaylistFolder, so browsing goes down one accessor per level. Name and Source come straight
 * from the accessor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class EMBYPlaylistFolder
    :ScorpioPlayer.Core.IPlayListFolder
    {
        private JellyfinFolderFileAccesssor accessor;

        public bool IsRoot { get; set; }

        public EMBYPlaylistFolder(string url, string username, string password, string key)
        {
            accessor = new JellyfinFolderFileAccesssor(url, username, password, key);
            // The accessor built here is tagged EMBY; the wrapping constructor below takes its
            // accessor as given and sets nothing on it.
            accessor.ContentSource = this.ContentSource;
        }

        public EMBYPlaylistFolder(JellyfinFolderFileAccesssor access)
        {
            accessor = access;
        }

        public ScorpioPlayer.Core.ContentSource ContentSource => ScorpioPlayer.Core.ContentSource.EMBY;

        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.MediaItemName;

        public bool CacheImageAllLoadCompleted { get; set; }

        public async Task<ScorpioPlayer.Core.INamedRandomAccessStream> GetFileAsync(string name)
        {
            var fileItems = await GetFilesAsync();
            // Uses an exact, case-sensitive name match and returns the first hit, or null when the
            // folder has no files.
            return fileItems?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<ScorpioPlayer.Core.INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();

            // A missing or empty result yields null rather than an empty list, so callers must
            // check for null; items that are not streams are dropped.
            if(items.IsNotEmptyItems() == true)
            {
                var list = new List<ScorpioPlayer.Core.INamedRandomAccessStream>();

                foreach (var item in items)
                {
                    var i = item as ScorpioPlayer.Core.INamedRandomAccessStream;
                    if(i != null)
                    {
                        list.Add(i);
                    }
                }

                return list;
            }

            return null;
        }

        public async Task<IReadOnlyList<ScorpioPlayer.Core.IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var items = await accessor.GetMediaFolderItemsAsync();

            if(items.IsNotEmptyItems() == true)
            {
                // Only entries that are themselves accessors become subfolders, and each is
                // wrapped without further setup.
                return items.OfType<JellyfinFolderFileAccesssor>().Select(c => {
                    return new EMBYPlaylistFolder(c);
                }).ToArray();
            }
            return null;
        }
    }
}
