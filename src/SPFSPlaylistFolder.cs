/*
 * Browses an HTTP server as playlist folders. A root folder (IsRoot) asks the server's
 * /api/Folders endpoint for its top-level folders. Any other folder lists _path through
 * SPFSService: entries with positive size become HTTP streams, and entries with size below one
 * become child folders whose path appends the entry name. Each instance builds its own service and
 * access entry from the server URL.
 */
using Lookup.Services;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SPFSPlaylistFolder : IPlayListFolder
    {
        readonly string _serverUrl;
        readonly string _path;
        IInternetService _server;
        IInternetAccessEntry _entry;

        public bool IsRoot { get; set; }

        public SPFSPlaylistFolder(string serverUrl, string path)
        {
            _serverUrl = serverUrl;

            if (path.IsNotEmptyItems())
            {
                // Normalises the path to one leading slash, so "//music/a" becomes "/music/a".
                // Otherwise the path is kept as given.
                _path = "/" + path.TrimStart(new char[] { '/' });
            }
            else
            {
                _path = path;
            }

            _server = new SPFSService();
            _entry = InternetAccessEntry.Create(new UrlAccessSource() { Uri = serverUrl });
        }

        public ContentSource ContentSource => ContentSource.SPFS;

        public object Source => _serverUrl;

        public string Name
        {
            get
            {
                try
                {

                    // Resolves _path against the server URL and returns the unescaped last
                    // segment, so path "/My%20Music" gives "My Music". An unparsable server URL
                    // throws, and the catch falls back to the raw path.
                    if (Uri.TryCreate(new Uri(_serverUrl), _path, out var name))
                    {
                        return Uri.UnescapeDataString(name.Segments?.LastOrDefault());
                    }

                    return _path ?? string.Empty;
                }
                catch (Exception)
                {

                }
                return _path ?? string.Empty;
            }
        }

        public bool CacheImageAllLoadCompleted { get; set; }
        public bool HasSubFolder { get; set; }
        public bool HasSubFolderAndHasFiles { get; set; }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            // Fetches the full listing for every lookup and matches the exact name. Returns null
            // when nothing matches.
            return (await GetFilesAsync()).FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            return (await _server.GetRootAsync(_entry, _path)).Where(c => c.size > 0).Select(c => new HttpNamedStream(c.downloadUrl, (ulong)c.size, c.name))
                .ToArray();
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetFoldersAsync()
        {
            // Trailing slashes are trimmed so the endpoint is joined with a single separator.
            var rootPath = await ScorpioPlayer.Core.Extension.GetUrlStringAsync(_serverUrl.TrimEnd(new char[] { '/' }) + "/api/Folders");

            var roots = rootPath.FromJSONObject<Dictionary<string, string>>();

            // Only the keys of the returned JSON object are used, each as a folder path. The
            // children are not marked as root.
            return roots.Keys.Select(c => new SPFSPlaylistFolder(_serverUrl, c)).ToArray();
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            if (IsRoot)
            {
                return await GetFoldersAsync();
            }

            // Entries with size below one are treated as folders, the complement of the files
            // filter in GetFilesAsync.
            return (await _server.GetRootAsync(_entry, _path)).Where(c => c.size < 1).Select(c => new SPFSPlaylistFolder(_serverUrl, _path + "/" + c.name)).ToArray();
        }

        /// <summary>
        /// A minimal access source for InternetAccessEntry.Create. Only Uri is set by this class.
        /// </summary>
        class UrlAccessSource : IAccessSource
        {
            public string Key { get; set; }
            public string Uri { get; set; }
            public ContentSource ContentSource { get; set; }
            public bool IsActive { get; set; }
            public DateTimeOffset Created { get; set; }
            public DateTimeOffset RecordUpdated { get; set; }
            public DateTimeOffset RecordCreated { get; set; }
        }
    }
}
