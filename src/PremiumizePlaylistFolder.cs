/*
 * Exposes a Premiumize folder, reached with an API key and a path, as an IPlayListFolder that is
 * also an IMediaFolderItem and IMediaItem. Names and paths come from a
 * PremiumizeFolderFileAccesssor. Files are returned as HttpNamedStream objects carrying name and
 * size rather than as the accessor's own items. The URL for each stream is obtained on demand from
 * that item's download link, and subfolders wrap child accessors in new instances.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class PremiumizePlaylistFolder : IPlayListFolder, IMediaFolderItem, IMediaItem
    {
        PremiumizeFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }

        public PremiumizePlaylistFolder(string apiKey, string path)
        {
            accessor = new PremiumizeFolderFileAccesssor(apiKey, path);
        }

        public PremiumizePlaylistFolder(PremiumizeFolderFileAccesssor access)
        {
            this.accessor = access;
        }
        public ContentSource ContentSource => ContentSource.PREMIUMIZE;

        public object Source => accessor.MediaFolderPath;

        public string Name => accessor.Name;

        public string MediaFolderPath => accessor.MediaFolderPath;

        public string MediaItemName => accessor.MediaItemName;

        public bool IsFolder => accessor.IsFolder;

        public bool CacheImageAllLoadCompleted
        {
            get;set;
        }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Only items that offer a download link and are named streams with a known Size
                // are kept. For example, three files of which one has no Size give a list of two.
                // If no item qualifies, an empty list is returned, not null.
                var fs = new List<HttpNamedStream>();
                foreach (var item in items)
                {
                    {
                        if (item is IHasDownloadLink t)
                        {
                            if (item is INamedRandomAccessStream t2 && t2.Size.HasValue)
                            {
                                var h = new HttpNamedStream(null, t2.Size.Value, t2.Name);
                                fs.Add(h);
                                // The callback captures the item, so GetDownloadLinkAsync is not
                                // called while the list is built, only when UrlCallback is
                                // invoked.
                                h.UrlCallback = async () => await t.GetDownloadLinkAsync();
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
                return items.OfType<PremiumizeFolderFileAccesssor>().Select(c => new PremiumizePlaylistFolder(c)).ToArray();
            }
            return null;
        }
    }
}
