/*
 * Reads an M3U playlist from a URL once per accessor and shows it as a two-level tree. The root
 * parses the text into (title, group, url) tuples and lists every entry as an HttpNamedStream. It
 * also creates one child per distinct group, passing each child the same parsed list so the
 * playlist is not fetched again. A child filters the shared entries by its group.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// An M3U playlist at a URL. The root lists every entry as a file and one nested accessor per
    /// group-title; a group lists that group's entries and has no subfolders.
    /// </summary>
    public class IPTVFolderFileAccesssor : IFolderFileAccesssor
    {
        readonly string _url;
        readonly string _group;
        IReadOnlyList<(string Title, string Group, string Url)> _entries;

        public IPTVFolderFileAccesssor(string url)
        {
            _url = url;
        }

        IPTVFolderFileAccesssor(string url, string group, IReadOnlyList<(string, string, string)> entries)
        {
            _url = url;
            _group = group;
            _entries = entries;
        }

        public string MediaFolderPath => _group == null ? _url : $"{_url}#{_group}";
        public string MediaItemName => _group ?? Uri.UnescapeDataString(_url?.Split('?')[0].TrimEnd('/').Split('/').LastOrDefault() ?? "");
        public bool IsFolder => true;

        async Task<IReadOnlyList<(string Title, string Group, string Url)>> LoadAsync()
        {
            if (_entries == null)
            {
                var entries = new List<(string, string, string)>();
                string title = null, group = null;
                foreach (var line in (await _url.GetUrlStringAsync()).ReadAllLines().Select(c => c.Trim()).Where(c => c.Length > 0))
                {
                    if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                    {
                        // #EXTINF:-1 tvg-id="x" group-title="News",Channel name
                        title = line.Substring(line.IndexOf(',') + 1).Trim();
                        // A line without group-title gives an empty string here, not null, so such
                        // entries match no group child but still appear at the root.
                        group = Regex.Match(line, "group-title=\"([^\"]*)\"").Groups[1].Value;
                    }
                    else if (!line.StartsWith("#"))
                    {
                        // A URL line with no preceding #EXTINF uses the URL as its title.
                        // Resetting title and group afterwards keeps one #EXTINF from labelling
                        // two URLs.
                        entries.Add((title ?? line, group, line));
                        title = group = null;
                    }
                }
                _entries = entries;
            }
            return _entries;
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            return (await LoadAsync()).Where(c => _group == null || c.Group == _group).Select(c => new HttpNamedStream(c.Url, 0, c.Title)).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            if (_group != null)
            {
                return Array.Empty<IMediaFolderItem>();
            }
            var entries = await LoadAsync();
            return entries.Select(c => c.Group).Where(c => c.IsNotEmptyItems()).Distinct().Select(c => new IPTVFolderFileAccesssor(_url, c, entries)).ToArray();
        }
    }
}
