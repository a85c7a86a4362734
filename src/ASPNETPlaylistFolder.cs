/*
 * Lists a web directory page: each call fetches the page at _serverUrl with AngleSharp, reads
 * elements of class "file" as files and elements of class "directory" as subfolders, and pulls the
 * name, link and length from their child cells. Files with a positive length become
 * HttpNamedStream entries, and each directory becomes a new ASPNETPlaylistFolder whose FolderName
 * comes from its link text. Nothing is cached, so GetFileAsync fetches and parses the whole page
 * again just to find one name. A failed fetch or parse makes the listing methods return null
 * rather than an empty list.
 */
using AngleSharp;
using AngleSharp.Html.Dom;
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class ASPNETPlaylistFolder : IPlayListFolder
    {
        /// <summary>
        /// The folder's own page address, which is also what Source exposes.
        /// </summary>
        private readonly string _serverUrl;
        private readonly string _path;
        public bool IsRoot { get; set; }
        public ASPNETPlaylistFolder(string serverUrl)
        {
            _serverUrl = serverUrl;
        }

        public ContentSource ContentSource => ContentSource.Web;

        public object Source => _serverUrl;

        public string Name
        {
            get
            {
                try
                {
                    // A parent's GetPlaylistSubFoldersAsync sets FolderName, so only a folder
                    // built directly from a URL reaches the URL-based name below.
                    if (FolderName.IsNotEmptyItems())
                    {
                        return FolderName;
                    }
                    Uri uri;
                    // _path is never assigned, so the name comes from _serverUrl itself. Any throw
                    // inside this block, including one from new Uri on a relative or bad
                    // _serverUrl, falls through to the catch.
                    if (Uri.TryCreate(new Uri(_serverUrl), _path ?? string.Empty, out uri))
                    {

                        var str = uri.Segments?.LastOrDefault();
                        return Uri.UnescapeDataString(str);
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
        public string FolderName { get; set; }

        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            var item = await GetFilesAsync();
            // Matches the link text exactly, including case and surrounding whitespace.
            return item?.FirstOrDefault(c => c.Name == name);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            var webItems = await GetFilesAsync(_serverUrl);
            // The Size > 0 filter drops rows that have no length cell or a length of 0, so the
            // cast to ulong only ever sees positive values.
            return webItems?.Where(c => c.Size > 0).Select(c => new HttpNamedStream(c.Url, (ulong)(c.Size), c.Name, null))
                .ToArray();
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var directories = await GetDirectoryAsync(_serverUrl);
            // GetDirectoryAsync gives every entry Size -1, so this filter keeps all of them.
            return directories?.Where(c => c.Size < 1).Select(c =>
                        {
                            var folder = new ASPNETPlaylistFolder(c.Url);
                            // Strips slashes from both ends of the link text, e.g. "Jazz/" becomes
                            // "Jazz"; the text is not otherwise trimmed.
                            folder.FolderName = c.Name?.Trim(new char[] { '/' });
                            return folder;
                        }).ToArray();
        }
        /// <summary>
        /// A private overload that takes the page address explicitly. Any exception, whether from
        /// the network, from parsing, or from a length such as "12 KB" that long.Parse rejects,
        /// discards the whole listing rather than only the bad row.
        /// </summary>
        async Task<WebItem[]> GetFilesAsync(string link)
        {
            try
            {
                var config = Configuration.Default.WithDefaultLoader();
                var address = (link ?? "");
                var document = await BrowsingContext.New(config).OpenAsync(address);
                var cellSelector = ".file";
                var cells = document.QuerySelectorAll(cellSelector);

                // A row without a length cell becomes size 0 and is filtered out later; lengths may
                // carry thousands separators, e.g. "1,234". A relative href is resolved against the
                // page's address.
                return cells.Select(m => new WebItem { Name = m.Children.FirstOrDefault(c => c.ClassName == "name")?.TextContent, Url = (m.Children.FirstOrDefault(c => c.ClassName == "name") as IHtmlAnchorElement)?.Href, Size = long.Parse(m.Children.FirstOrDefault(c => c.ClassName == "length")?.InnerHtml ?? "0", NumberStyles.AllowThousands, CultureInfo.InvariantCulture) }).ToArray();
            }
            catch (Exception)
            {

            }
            return null;
        }
        async Task<WebItem[]> GetDirectoryAsync(string link)
        {
            try
            {
                var config = Configuration.Default.WithDefaultLoader();
                var address = (link ?? "");
                var document = await BrowsingContext.New(config).OpenAsync(address);
                var cellSelector = ".directory";
                var cells = document.QuerySelectorAll(cellSelector);

                // Size -1 is the marker that lets a directory through GetPlaylistSubFoldersAsync's
                // Size < 1 filter; the Url is the anchor's resolved href.
                return cells.Select(c => new WebItem { Name = c.Children.FirstOrDefault(e => e.ClassName == "name")?.TextContent, Url = (c.Children.FirstOrDefault(e => e.ClassName == "name") as IHtmlAnchorElement)?.Href, Size = -1 }).ToArray();
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// One parsed row. Files carry their length in Size and directories carry -1.
        /// </summary>
        public class WebItem
        {
            public string Name { get; set; }
            public string Url { get; set; }
            public long Size { get; set; }
        }
    }
}
