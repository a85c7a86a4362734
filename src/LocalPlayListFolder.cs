/*
 * Exposes a local directory as a playlist folder using System.IO. Each call rereads the disk
 * synchronously inside the async methods. Files become LocalNamedRandomAccessStream entries and
 * subdirectories become LocalPlayListFolder entries, with no caching and no filtering by file
 * type. The editing members create a child folder and delete items, either FSItem paths or
 * LocalPlayListFolder instances. Folder deletion is recursive. The delete methods catch failures
 * item by item so that one failure does not stop the rest.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class LocalPlayListFolder : IPlayListFolder, IEditablePlayListFolder, IWritableItems
    {
        /// <summary>
        /// Everything is resolved from this directory's full path, which is also Source.
        /// </summary>
        private readonly DirectoryInfo di;

        public LocalPlayListFolder(DirectoryInfo di)
        {
            this.di = di;
        }

        public ContentSource ContentSource => ContentSource.Local;

        public object Source => di.FullName;

        public string Name => di.Name;

        public bool CacheImageAllLoadCompleted { get; set; }
        public bool HasSubFolder { get; set; }
        public bool HasSubFolderAndHasFiles { get; set; }

        public Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return null;
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            // Only direct children are listed; an exception here, such as a missing directory,
            // surfaces through the returned task.
            var f = Directory.GetFiles(di.FullName);
            return f.Select(c => new LocalNamedRandomAccessStream(new FileInfo(c))).ToList();
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var dir = Directory.GetDirectories(di.FullName);
            return dir.Select(c => new LocalPlayListFolder(new DirectoryInfo(c))).ToList();
        }
        /// <summary>
        /// Because errors are caught per item, the result is true even when some paths could not be
        /// deleted. False comes only from the outer catch, for example when names is null.
        /// </summary>
        public async Task<bool> DeleteItemsAsync(MoviesFinder.FSItem[] names)
        {
            try
            {
                foreach (var item in names)
                {
                    try
                    {
                        if (item.IsFolder)
                        {
                            if (Directory.Exists(item.Path))
                            {
                                // Recursive deletion, so a non-empty folder is removed with its
                                // contents instead of throwing.
                                Directory.Delete(item.Path, true);
                            }
                        }
                        else
                        {
                            if (File.Exists(item.Path))
                            {
                                File.Delete(item.Path);
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }
        public async Task<bool> CreateFolderAsync(string name)
        {
            try
            {
                // The name is resolved relative to this folder, e.g. "C:\Music" and "New" give
                // "C:\Music\New". A folder that already exists counts as success.
                var p = Path.Combine(di.FullName, name);
                if (!Directory.Exists(p))
                {
                    Directory.CreateDirectory(p);
                }
                return true;
            }
            catch (Exception)
            {

            }
            return false;
        }
        /// <summary>
        /// Only LocalPlayListFolder entries are deleted, through their Source path, and other
        /// objects are skipped. The last exception seen is kept, so the result is false if any
        /// deletion failed or if names was empty.
        /// </summary>
        public async Task<bool> DeleteItemsAsync(object[] names)
        {

            if (names.IsNotEmptyItems())
            {
                Exception ex = null;
                foreach (var name in names)
                {
                    try
                    {
                        if (name is LocalPlayListFolder f)
                        {

                            var s = f.Source.ToString();
                            if (Directory.Exists(s))
                            {
                                Directory.Delete(s, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                    }
                }
                if (ex == null)
                {
                    return true;
                }
            }
            return false;
        }

        public async Task<bool> DeleteItemsAsync(INamedRandomAccessStream[] names)
        {

            // Always reports false without touching the file system.
            return false;
        }
    }
}
