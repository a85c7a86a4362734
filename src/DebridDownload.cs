using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// A debrid service that takes a magnet, a link redirecting to one, or a torrent file.
    /// </summary>
    public interface IDebridDownload
    {
        Task<string> DownloadAsync(DebridDownloadConfig config);
    }

    /// <summary>
    /// A direct link the service has ready at once, with what was added as Payload.
    /// </summary>
    public class DebridInstantDownloadResponse
    {
        public string InstantURL { get; set; }
        public string InstantName { get; set; }
        public long InstantSize { get; set; }
        public JObject Payload { get; set; }
    }
}

namespace dalnefen.ScorpioPlayer.Core.IMDb
{
    public static class Helper
    {
        /// <summary>
        /// Season and episode from a name such as "Show.Name.S01E02.mkv" or "Show 1x02": whether it is
        /// an episode, the season, the episode, the tag as written ("S01E02") and the show's name
        /// before it ("Show Name").
        /// </summary>
        public static (bool, int, int, string, string) ParseSeasonEpisode(string name)
        {
            var match = Regex.Match(name ?? "", @"\bS(\d{1,2})[ ._-]?E(\d{1,3})|\b(\d{1,2})x(\d{1,3})\b", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return (false, 0, 0, null, null);
            }
            var season = int.Parse(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value);
            var episode = int.Parse(match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value);
            var title = Regex.Replace(name.Substring(0, match.Index), @"[._]+", " ").Trim(' ', '-');
            return (true, season, episode, match.Value, title);
        }
    }
}
