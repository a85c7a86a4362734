/*
 * Decides whether a web URL leads to a magnet link or to torrent data. IsRedirectMagnetLink first
 * asks HttpClient for a 301/302 whose Location parses as a magnet link. If that fails, it falls
 * back to GetRedirectLocation, which sends a hand-written HTTP request over a raw socket.
 * DownloadBytesAsyncLocal fetches bytes after at most one manual redirect. A failure at any step
 * ends in null rather than an exception.
 */
using MonoTorrent;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
	public static class MagnetLinkDetector
	{
		public static async Task<string> IsRedirectMagnetLink(string url)
		{
			try
			{
				using HttpClient client = new HttpClient();
				using var response = await client.GetAsync(url);
				if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.Moved)
				{
					var location = response.Headers.Location.ToString();
					if (IsMagnetLink(location))
					{
						return location;
					}

				}

			}
			catch (System.Exception)
			{

			}
			// Also reached when a redirect exists but is not a magnet link; only a magnet location
			// is returned.
			var redirect = GetRedirectLocation(url);
			return IsMagnetLink(redirect) ? redirect : null;
		}

		public static string GetRedirectLocation(string url)
		{
			try
			{
				NetworkStream stream = null;
				TcpClient client = null;
				try
				{
					Uri uri;
					if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
					{
						// The request is written as plain text over the socket, with no TLS layer,
						// to the URL's own port.
						client = new TcpClient(uri.Host, uri.Port);
						stream = client.GetStream();

						string request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\n\r\n";
						byte[] data = Encoding.ASCII.GetBytes(request);
						stream.Write(data, 0, data.Length);

						byte[] buff = new byte[client.ReceiveBufferSize];
						// Only one Read is made, so only the first chunk of the response, at most
						// ReceiveBufferSize bytes, is searched for the status and Location lines.
						int bytes = stream.Read(buff, 0, buff.Length);
						string responseString = Encoding.ASCII.GetString(buff, 0, bytes);

						var lines = responseString.ReadAllLines();
						if (lines.Any(c => c.Contains("302 Found")))
						{
							// Only a "302 Found" status and a header starting exactly with
							// "Location:" are matched. If no such header is present,
							// FirstOrDefault yields null, the Replace call throws, and the outer
							// catch turns that into a null result.
							var locationLine = lines.Where(c => c.StartsWith("Location:")).FirstOrDefault().Replace("Location:", string.Empty).Trim();
							if (locationLine.IsNotEmptyItems())
							{
								return locationLine;
							}
						}
					}
				}
				finally
				{
					stream?.Close();
					client?.Close();
				}
			}
			catch (System.Exception)
			{

			}
			return null;
		}

		public static async Task<byte[]> DownloadBytesAsyncLocal(string url)
		{
			try
			{
				using HttpClient client = new HttpClient();
				var response = await client.GetAsync(url);
				if (response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.Moved)
				{
					var location = response.Headers.Location.ToString();
					// Only one redirect is followed; a second 3xx response is not a success status
					// and gives null.
					response = await client.GetAsync(location);
				}

				if (response.IsSuccessStatusCode)
				{
					return await response.Content.ReadAsByteArrayAsync();
				}

			}
			catch (System.Exception)
			{

			}
			return null;
		}

		public static bool IsMagnetLink(string url)
		{
			if (url.IsNotEmptyItems() && MagnetLink.TryParse(url, out var magnetLink))
			{
				return true;
			}
			return false;
		}


		public static bool IsTorrentFile(byte[] torrentBytes)
		{
			if (torrentBytes.IsNotEmptyItems() && Torrent.TryLoad(torrentBytes, out var torrent))
			{
				return true;
			}
			return false;
		}
	}


}
