/*
 * Handles the "WebDAV" runtime type. It builds a WebDAV client from stored settings to give a root
 * playlist folder or a playback stream. It also registers a connection test that checks
 * user-entered server settings and, on success, writes the resolved FullUrl, the runtime type and
 * an ID back into them. Downloading is not handled and returns null.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using dalnefen.Toolkit14;
using WebDAVClient;
using WebDAVClient.Model;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace dalnefen.Toolkit14
{
	public class WebDAVRuntimeConfigHandler : IRuntimeConfigHandler
	{
		public string RuntimeType => "WebDAV";

		public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
		{
			var fullUrl = context.Pairs?.TryGetValue("FullUrl");
			var userName = context.Pairs?.TryGetValue("UserName");
			var pwd = context.Pairs?.TryGetValue("Password");


			var client = new Client(new NetworkCredential(userName, pwd));
			// The stored URL is split into host, port, path and scheme for the client; a missing
			// FullUrl makes new Uri throw.
			var baseuri = new Uri(fullUrl);
			client.Server = baseuri.Host;
			client.Port = baseuri.Port;
			client.BasePath = baseuri.LocalPath;
			client.Schema = baseuri.Scheme;
			return new WebDAV2PlayListFolder(null, client, fullUrl) { IsRoot = true };
		}

		public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
		{
			return null;
		}

		public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
		{
			var fullUrl = context.Pairs?.TryGetValue("FullUrl");
			var userName = context.Pairs?.TryGetValue("UserName");
			var pwd = context.Pairs?.TryGetValue("Password");

			var client = new Client(new NetworkCredential(userName, pwd));
			var baseuri = new Uri(fullUrl);
			client.Server = baseuri.Host;
			client.Port = baseuri.Port;
			client.BasePath = baseuri.LocalPath;
			client.Schema = baseuri.Scheme;
			var webdavFile = new WebDAVFolderFileAccesssor(null, client, fullUrl);
			// The file to open is the local path of the parsed request address, while the server
			// comes from the stored FullUrl.
			webdavFile.FilePath = context.Parsed.LocalPath;
			var item = await webdavFile.GetMediaFileItemAsync();
			var stream = item as HttpNamedStream;
			if (stream != null)
			{
				// A new HttpNamedStream is built from the found stream's source, size, name and
				// client. Size.Value throws if the size is unknown, and any other item type gives
				// null.
				return new HttpNamedStream(stream.Source.ToString(), stream.Size.Value, stream.Name, stream.Client);
			}

			return null;
		}

		public void InitDelegateMediaCategorizer()
		{

		}


		public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
		{
			context.NativeHandlers["TestWebDAVConnection"] = async (c) =>
			{
				try
				{
					c.Indicator?.Start();
					string id = c?.RuntimeSettings?.TryGetValue("ID");

					var serverUrl = c?.RuntimeSettings?.TryGetValue("ServerUrl");
					var port = c?.RuntimeSettings?.TryGetValue("ServerPort");
					var userName = c?.RuntimeSettings?.TryGetValue("UserName");
					var pwd = c?.RuntimeSettings?.TryGetValue("Password");
					var path = c?.RuntimeSettings?.TryGetValue("Path");
					var useHttps = c?.RuntimeSettings?.TryGetValue("UseHttps");
					// UseHttps defaults to false when it is empty. If it is not a valid boolean,
					// the protocol stays http and an empty port is left empty.
					if (useHttps.IsEmptyItems())
					{
						useHttps = "False";
					}

					string protocol = "http";
					if (Boolean.TryParse(useHttps, out bool useHttpsResult))
					{
						if (useHttpsResult)
						{
							protocol = "https";
						}

						if (port.IsEmptyItems())
						{
							port = useHttpsResult ? "443" : "80";
						}
					}
					try
					{
						// When ServerUrl is empty, no test is made and no alert is shown.
						if (serverUrl.IsNotEmptyItems())
						{
							// FullUrl is cleared first, so a failed test leaves no URL from an
							// earlier success.
							c.RuntimeSettings["FullUrl"] = null;
							// For an absolute ServerUrl only its host is kept, and the scheme,
							// port and path come from the other settings. For example, a bare host
							// name with UseHttps "True", no port and Path "/dav" becomes https on
							// port 443 with /dav appended.
							if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
							{
								serverUrl = $"{protocol}://{uri.Host}:{port}{path}";
							}
							else
							{
								serverUrl = $"{protocol}://{serverUrl}:{port}{path}";
							}


							var client = new Client(new NetworkCredential(userName, pwd));
							var baseuri = new Uri(serverUrl);


							client.Server = baseuri.Host;
							client.Port = baseuri.Port;
							client.BasePath = baseuri.LocalPath;
							client.Schema = baseuri.Scheme;

							// Listing the root at depth 1 is the actual connection probe; if it
							// throws, nothing below it is saved.
							await client.List("/", 1);
							c.RuntimeSettings["FullUrl"] = serverUrl;
							c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
							if (id.IsEmptyItems())
							{
								// A new ID is created only when none exists, so retesting an entry
								// keeps its ID.
								c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
							}

							context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Success", context) + Environment.NewLine);
							return null;
						}
					}
					catch (Exception ex)
					{
						context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Fail", context) + " " + ex.Message);
					}

				}
				catch (Exception ex)
				{
					// This outer catch gets errors outside the probe and marks them with a "1: "
					// prefix; the finally block stops the indicator in every case.
					context.AlertCallback("1: " + IRuntimeConfigHandlerExtension.Translate("Fail", context) + " " + ex.Message);
				}
				finally
				{
					c.Indicator?.Stop();
				}
                return null;
            };
        }
    }
}
