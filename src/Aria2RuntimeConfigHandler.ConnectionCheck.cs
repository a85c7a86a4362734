/*
 * Only the ARIA2 handler's connection test does any work; the playlist, download and stream
 * members return null and the categorizer init is empty. The test reads host, port, path, HTTPS
 * flag and token from the caller's runtime settings, builds a JSON-RPC URL and asks the server for
 * its global options. On a reply it writes the runtime type, a key/URL JSON config and, if absent,
 * a new ID back into those settings. Progress is shown on the indicator and results go through the
 * alert callback.
 */
using dalnefen.ScorpioPlayer.Core.Aria2;
using System;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class Aria2RuntimeConfigHandler : IRuntimeConfigHandler
    {
        /// <summary>
        /// Stored into the settings as "RuntimeType" when a connection test succeeds.
        /// </summary>
        public string RuntimeType => "ARIA2";

        public dalnefen.ScorpioPlayer.Core.IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<dalnefen.ScorpioPlayer.Core.INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {
        }

        /// <summary>
        /// The outer context supplies the alert callback and translation, while each call's
        /// argument supplies the settings and the progress indicator.
        /// </summary>
        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            context.NativeHandlers["TestAria2Connection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var host = c.RuntimeSettings?.TryGetValue("Host");
                    var portString = c.RuntimeSettings?.TryGetValue("Port");
                    // 6800 is aria2's default RPC listen port.
                    if (portString.IsEmptyItems())
                    {
                        portString = "6800";
                    }
                    var secretToken = c.RuntimeSettings?.TryGetValue("SecretToken");
                    var path = c.RuntimeSettings?.TryGetValue("Path");
                    if (path.IsEmptyItems())
                    {
                        path = "jsonrpc";
                    }
                    // Trimming makes "/jsonrpc/" become "jsonrpc", so the URL gets exactly one
                    // slash before the path.
                    path = path.Trim('/');
                    var useHttpsString = c.RuntimeSettings?.TryGetValue("UseHttps");
                    if (useHttpsString.IsEmptyItems())
                    {
                        useHttpsString = "False";
                    }
                    var httpHead = "http";
                    // Unparsable values such as "yes" keep plain http.
                    if (bool.TryParse(useHttpsString, out var isUseHttps) && isUseHttps)
                    {
                        httpHead = "https";
                    }
                    // Without a host no request is made and no alert is shown.
                    if (host.IsNotEmptyItems())
                    {
                        var portInt = 6800;
                        // 0, negative values and values above 65535 fall back to 6800.
                        if (int.TryParse(portString, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                        {
                            portInt = parsedPort;
                        }
                        var url = $"{httpHead}://{host}:{portInt}/{path}";
                        // A missing token becomes an empty string for both the request and the
                        // stored config.
                        var key = secretToken??"";
                        var aria = new AriaManager(url, key);
                        // Any non-null reply is taken as proof that the URL and token work.
                        var result = await aria.GetGlobalOptionAsync();
                        if (result != null)
                        {
                            c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                            c.RuntimeSettings["Config"] =
                                new Toolkit.KeyUrl
                                {
                                    Key = key,
                                    Url = url
                                }.ToJSONString();
                            // An existing ID is kept, so retesting does not change the entry's
                            // identity.
                            if (id.IsEmptyItems())
                            {
                                c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                            }
                            context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Success", context) + Environment.NewLine);
                            return null;
                        }
                        else
                        {
                            // The "1: " prefix sets a null reply apart from exception messages.
                            context.AlertCallback("1: " + IRuntimeConfigHandlerExtension.Translate("Failed", context));
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    // Runs on every path, including the early return after success.
                    c.Indicator?.Stop();
                }
                // Every path returns null; the outcome shows only through the alert and the
                // settings.
                return null;
            };
        }
    }
}
