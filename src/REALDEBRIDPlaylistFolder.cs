/*
 * Presents a REALDEBRID folder accessor as a playlist folder and as a media folder item. Name,
 * path and child listings come from the accessor. Files become HTTP streams and subfolders become
 * nested folders of this same type. Unlike a stream whose link comes through a callback, each
 * file's download link is fetched while the folder is listed. Both listing methods return null
 * when IsNotEmptyItems rejects what the accessor returned.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class REALDEBRIDPlaylistFolder : IPlayListFolder, IMediaFolderItem, IMediaItem
    {
        /// <summary>
        /// The single source for all forwarded properties and both listings.
        /// </summary>
        REALDEBRIDFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }

        public REALDEBRIDPlaylistFolder(string client_id, string client_secret, string access_token
           , string refresh_token, string path)
        {
            accessor = new REALDEBRIDFolderFileAccesssor(client_id, client_secret, access_token
           , refresh_token, path);
        }

        /// <summary>
        /// Used by GetPlaylistSubFoldersAsync to wrap the child accessors it gets back.
        /// </summary>
        public REALDEBRIDPlaylistFolder(REALDEBRIDFolderFileAccesssor access)
        {
            this.accessor = access;
        }
        public ContentSource ContentSource => ContentSource.REALDEBRID;

        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.Name;
        public string MediaFolderPath => accessor.MediaFolderPath;

        public string MediaItemName => accessor.MediaItemName;

        public bool IsFolder => accessor.IsFolder;
        public bool CacheImageAllLoadCompleted
        {
            get;set;
        }

        /// <summary>
        /// A plain settable flag. Nothing in this class sets it, and nothing here reads it or
        /// HasSubFolderAndHasFiles.
        /// </summary>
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
            // Lists the whole folder, including the link fetch for every file, and then picks the
            // first exact name match. Returns null when no file matches.
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                var fs = new List<HttpNamedStream>();
                foreach (var item in items)
                {
                    if (item is IHasDownloadLink t)
                    {
                        // Links are fetched one awaited call at a time, so a folder with n
                        // linkable items costs n sequential calls before the list is returned.
                        var durl = await t.GetDownloadLinkAsync();
                        // Items whose link comes back empty are dropped, and so are items that
                        // have no known size.
                        if (durl.IsNotEmptyItems())
                        {
                            if (item is INamedRandomAccessStream a)
                            {
                                if (a.Size.HasValue)
                                {
                                    fs.Add(new HttpNamedStream(durl, a.Size.Value, a.Name));
                                }
                            }
                        }
                    }
                }
                return fs;
            }
            return null;
        }


        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var items = await accessor.GetMediaFolderItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Only children that are REALDEBRID accessors become subfolders, and any others
                // are dropped.
                return items.OfType<REALDEBRIDFolderFileAccesssor>().Select(c => new REALDEBRIDPlaylistFolder(c)).ToArray();
            }
            return null;
        }
    }
}
