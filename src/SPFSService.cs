using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit14;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lookup.Services
{
    /// <summary>
    /// A source the user set up, at an address.
    /// </summary>
    public interface IAccessSource
    {
        string Uri { get; }
    }

    public interface IInternetAccessEntry
    {
        Uri Uri { get; }
    }

    public class InternetAccessEntry : IInternetAccessEntry
    {
        public Uri Uri { get; private set; }

        public static IInternetAccessEntry Create(IAccessSource source)
        {
            return new InternetAccessEntry { Uri = new Uri(source.Uri) };
        }
    }

    /// <summary>
    /// One row of a server listing; folders have a size below 1.
    /// </summary>
    public class InternetItem
    {
        public string name { get; set; }
        public long size { get; set; }
        public string downloadUrl { get; set; }
    }

    public interface IInternetService
    {
        Task<IReadOnlyList<InternetItem>> GetRootAsync(IInternetAccessEntry entry, string path);
    }

    /// <summary>
    /// The companion file server's listing of a path: /api/Files?path=...
    /// </summary>
    public class SPFSService : IInternetService
    {
        public async Task<IReadOnlyList<InternetItem>> GetRootAsync(IInternetAccessEntry entry, string path)
        {
            var json = await $"{entry.Uri.AbsoluteUri.TrimEnd('/')}/api/Files?path={Uri.EscapeDataString(path ?? "/")}".GetUrlStringAsync();
            return json.FromJSONObject<InternetItem[]>() ?? Array.Empty<InternetItem>();
        }
    }
}
