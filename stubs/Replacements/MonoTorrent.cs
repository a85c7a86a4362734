// Replacement of the MonoTorrent package's magnet and torrent parsing, which no registry here
// serves: MagnetLink.TryParse reads magnet URIs (xt=urn:btih), Torrent.TryLoad reads bencoded
// torrent files. Written from its callers.
using System.Security.Cryptography;
using System.Text;

namespace MonoTorrent
{
    public class MagnetLink
    {
        /// <summary>The info hash as 40 hex digits.</summary>
        public string InfoHash { get; private set; }
        public string Name { get; private set; }

        public static bool TryParse(string uri, out MagnetLink magnetLink)
        {
            magnetLink = null;
            if (uri == null || !uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            var pairs = uri.Substring(8).Split('&', StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('=', 2))
                .Select(c => (Key: c[0], Value: Uri.UnescapeDataString((c.Length > 1 ? c[1] : "").Replace('+', ' ')))).ToArray();
            var xt = pairs.Where(c => c.Key == "xt" && c.Value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase)).Select(c => c.Value.Substring(9)).FirstOrDefault();
            // This stub accepts only a v1 btih hash, given as 40 hex or 32 base32 characters. A
            // magnet link carrying only a v2 urn:btmh hash fails here, whereas MonoTorrent also
            // reads btmh hashes into its info hashes.
            var hash = xt?.Length == 40 && xt.All(Uri.IsHexDigit) ? xt.ToUpperInvariant() : xt?.Length == 32 ? FromBase32(xt) : null;
            if (hash == null)
            {
                return false;
            }
            magnetLink = new MagnetLink
            {
                InfoHash = hash,
                Name = pairs.Where(c => c.Key == "dn").Select(c => c.Value).FirstOrDefault(),
            };
            return true;
        }

        static string FromBase32(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bits = new StringBuilder();
            foreach (var c in text.ToUpperInvariant())
            {
                var value = alphabet.IndexOf(c);
                if (value < 0) return null;
                bits.Append(Convert.ToString(value, 2).PadLeft(5, '0'));
            }
            return Convert.ToHexString(Enumerable.Range(0, 20).Select(i => Convert.ToByte(bits.ToString(i * 8, 8), 2)).ToArray());
        }
    }

    public class Torrent
    {
        public string Name { get; private set; }
        /// <summary>The SHA-1 of the bencoded info dictionary, as 40 hex digits.</summary>
        public string InfoHash { get; private set; }

        public static bool TryLoad(byte[] data, out Torrent torrent)
        {
            torrent = null;
            try
            {
                var position = 0;
                if (Decode(data, ref position) is not Dictionary<string, object> root || position != data.Length
                    || !root.TryGetValue("info", out var infoValue) || infoValue is not Dictionary<string, object> info
                    || info.GetValueOrDefault("name") is not byte[] name || info.GetValueOrDefault("pieces") is not byte[]
                    || info.GetValueOrDefault("piece length") is not long)
                {
                    return false;
                }
                // One file (a length) or several (a files list whose entries have a path and a length).
                var hasFiles = info.GetValueOrDefault("files") is List<object> list
                    ? list.Cast<Dictionary<string, object>>().All(c => c["path"] is List<object> && c["length"] is long)
                    : info.GetValueOrDefault("length") is long;
                if (!hasFiles)
                {
                    return false;
                }
                var (start, end) = ((int, int))root["\0info-span"];
                torrent = new Torrent
                {
                    Name = Encoding.UTF8.GetString(name),
                    InfoHash = Convert.ToHexString(SHA1.HashData(data.AsSpan(start, end - start))),
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One bencoded value: integers as long, strings as bytes, lists and dictionaries. A
        /// dictionary notes where its "info" value's bytes lie, under a key no torrent can have.
        /// </summary>
        static object Decode(byte[] data, ref int position)
        {
            switch ((char)data[position])
            {
                case 'i':
                    var end = Array.IndexOf(data, (byte)'e', position);
                    var number = long.Parse(Encoding.ASCII.GetString(data, position + 1, end - position - 1));
                    position = end + 1;
                    return number;
                case 'l':
                    position++;
                    var list = new List<object>();
                    while (data[position] != 'e') list.Add(Decode(data, ref position));
                    position++;
                    return list;
                case 'd':
                    position++;
                    var dictionary = new Dictionary<string, object>();
                    while (data[position] != 'e')
                    {
                        var key = Encoding.UTF8.GetString((byte[])Decode(data, ref position));
                        var start = position;
                        dictionary[key] = Decode(data, ref position);
                        if (key == "info") dictionary["\0info-span"] = (start, position);
                    }
                    position++;
                    return dictionary;
                default:
                    var colon = Array.IndexOf(data, (byte)':', position);
                    var length = int.Parse(Encoding.ASCII.GetString(data, position, colon - position));
                    var bytes = data.AsSpan(colon + 1, length).ToArray();
                    position = colon + 1 + length;
                    return bytes;
            }
        }
    }
}
