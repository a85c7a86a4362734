using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A podcast feed (RSS or Atom) at a URL, whose episodes with an enclosure are the files, or an
    /// OPML outline list, whose feeds are the child folders.
    /// </summary>
    public class PODCASTSFolderFileAccesssor : IFolderFileAccesssor
    {
        readonly string _url;
        XElement _root;

        public PODCASTSFolderFileAccesssor(string url)
        {
            _url = url;
        }

        /// <summary>
        /// The channel title once the feed is loaded; an outline's text for a feed of a list.
        /// </summary>
        public string Title { get; private set; }
        public string MediaFolderPath => _url;
        public string MediaItemName => Title ?? _url;
        public bool IsFolder => true;

        async Task<XElement> LoadAsync()
        {
            if (_root == null)
            {
                var text = await _url.GetUrlStringAsync();
                _root = text.IsNotEmptyItems() ? XDocument.Parse(text).Root : new XElement("empty");
                var title = _root.Descendants().FirstOrDefault(c => c.Name.LocalName == "title")?.Value?.Trim();
                Title = title.IfEmptyUse(Title);
            }
            return _root;
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            var files = new List<IMediaFileItem>();
            foreach (var item in (await LoadAsync()).Descendants().Where(c => c.Name.LocalName is "item" or "entry"))
            {
                // RSS: <enclosure url length/>; Atom: <link rel="enclosure" href length/>.
                var enclosure = item.Elements().FirstOrDefault(c => c.Name.LocalName == "enclosure"
                    || (c.Name.LocalName == "link" && (string)c.Attribute("rel") == "enclosure"));
                var link = (string)enclosure?.Attribute("url") ?? (string)enclosure?.Attribute("href");
                if (link.IsNotEmptyItems())
                {
                    ulong.TryParse((string)enclosure.Attribute("length"), out var length);
                    var name = item.Elements().FirstOrDefault(c => c.Name.LocalName == "title")?.Value?.Trim();
                    files.Add(new HttpNamedStream(link, length, name.IfEmptyUse(link)));
                }
            }
            return files;
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            return (await LoadAsync()).Descendants().Where(c => c.Name.LocalName == "outline" && c.Attribute("xmlUrl") != null)
                .Select(c => new PODCASTSFolderFileAccesssor((string)c.Attribute("xmlUrl")) { Title = (string)c.Attribute("text") ?? (string)c.Attribute("title") })
                .ToArray();
        }
    }
}
