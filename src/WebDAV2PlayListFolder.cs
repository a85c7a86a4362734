/*
 * Adapts a WebDAVFolderFileAccesssor to the playlist folder interface. It is either built from a
 * WebDAV item, client session and base path, or wraps an existing accessor. Name, Source and both
 * listings delegate to the accessor. File listing keeps only items that are already
 * INamedRandomAccessStream, subfolder listing wraps each accessor-typed item in a new folder, and
 * empty listings return null.
 */
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit;
using dalnefen.Toolkit14;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WebDAVClient;
using WebDAVClient.Model;

namespace dalnefen.Toolkit14
{
    public class WebDAV2PlayListFolder : IPlayListFolder
    {
        WebDAVFolderFileAccesssor accessor;

        public WebDAV2PlayListFolder(Item item, Client webDavSession, string basePath)
        {
            accessor = new WebDAVFolderFileAccesssor(item, webDavSession, basePath);
        }

        public WebDAV2PlayListFolder(WebDAVFolderFileAccesssor access)
        {
            accessor = access;
        }

        public bool IsRoot { get; set; }

        public ContentSource ContentSource => ContentSource.WEBDAV;

        public bool CacheImageAllLoadCompleted { get; set; }
        public object Source => accessor.MediaFolderPath;

        public string Name
        {
            get
            {
                return accessor.MediaItemName;
            }
        }

        public bool HasSubFolder { get; set; }
        public bool HasSubFolderAndHasFiles { get; set; }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var files = await accessor.GetMediaFileItemsAsync();

            if (files.IsNotEmptyItems())
            {
                var streams = new List<INamedRandomAccessStream>();
                foreach (var file in files)
                {
                    // Items of other types are skipped, so the returned list can be empty even
                    // when the accessor reported files.
                    if (file is INamedRandomAccessStream stream)
                    {
                        streams.Add(stream);
                    }
                }

                return streams;
            }

            return null;
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var folders = await accessor.GetMediaFolderItemsAsync();

            if (folders.IsNotEmptyItems())
            {
                // OfType drops items that are not accessors. The new children keep IsRoot false.
                return (from c in folders.OfType<WebDAVFolderFileAccesssor>() select new WebDAV2PlayListFolder(c)).ToArray();
            }

            return null;
        }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return await Task.FromResult((INamedRandomAccessStream)null);
        }
    }
}
