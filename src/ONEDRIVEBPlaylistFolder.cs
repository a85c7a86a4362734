/*
 * Presents a OneDrive folder as an IPlayListFolder, delegating paths, names and listings to a
 * ONEDRIVEFolderFileAccesssor. Graph API calls go through the accessor's BridgeOverride. The first
 * constructor fills it with a DefaultOneDriveGraphApi when it is empty, and the second sets it to
 * whatever it is given. Subfolders are built with the second constructor and the parent's bridge,
 * so one bridge instance is shared across the whole browsed tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using KoenZomers.OneDrive.Api;

namespace dalnefen.Toolkit14
{
    public class ONEDRIVEBPlaylistFolder : IPlayListFolder
    {
        ONEDRIVEFolderFileAccesssor accessor;
        public bool IsRoot { get; set; }

        /// <summary>
        /// Builds the accessor from credentials and a path; the default Graph API is installed only
        /// if the new accessor does not already have a bridge.
        /// </summary>
        public ONEDRIVEBPlaylistFolder(string clientId, string clientKey, string token, string path, string scopes)
        {
            accessor = new ONEDRIVEFolderFileAccesssor(clientId, clientKey, token, path);
            if (accessor.BridgeOverride == null)
            {
                accessor.BridgeOverride = new DefaultOneDriveGraphApi();
            }
        }

        /// <summary>
        /// Used for child folders: the given graphApi replaces any bridge already on the accessor,
        /// even when it is null.
        /// </summary>
        public ONEDRIVEBPlaylistFolder(ONEDRIVEFolderFileAccesssor access
            , ONEDRIVEFolderFileAccesssor.IOneDriveGraphApi graphApi)
        {
            this.accessor = access;
            this.accessor.BridgeOverride = graphApi;
        }
        public ContentSource ContentSource => ContentSource.ONEDRIVE;

        public object Source => accessor.MediaFolderPath;

        /// <summary>
        /// Name comes from accessor.Name, which may differ from the MediaItemName value below.
        /// </summary>
        public string Name => accessor.Name;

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
            return (await GetFilesAsync())?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var items = await accessor.GetMediaFileItemsAsync();
            if (items.IsNotEmptyItems())
            {
                // Keeps only items that are INamedRandomAccessStream; if none are, an empty list
                // is returned, whereas an empty source listing gives null.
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
                return items.OfType<ONEDRIVEFolderFileAccesssor>().Select(c => new ONEDRIVEBPlaylistFolder(c, accessor.BridgeOverride)).ToArray();
            }
            return null;
        }
    }
}
