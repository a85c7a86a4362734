using System;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class SPFSRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "SPFS";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // The parent is null and IsRoot is set, marking this folder as the top of the tree
            // built from the stored FullUrl.
            return new SPFSPlaylistFolder(context.Pairs?.TryGetValue("FullUrl"), null)
            {
                IsRoot = true,
            };
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {
        }

        private async Task<string> IsServerValidAsync(string serverUrl, string serverKey, int timeout = 5000)
        {            
            //获取API版本信息
            var versionString = await (serverUrl?.TrimEnd('/') + "/api/Version").GetUrlStringAsync();
            if (versionString.IsNotEmptyItems() && Version.TryParse(versionString, out var version) && version >= new Version(1, 1, 0, 0))
            {
                return version.ToString();
            }
            return null;
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            context.NativeHandlers["TestSPFSConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");//播放列表id
                    var serverUrl = c?.RuntimeSettings?.TryGetValue("ServerUrl");
                    var serverPort = c?.RuntimeSettings?.TryGetValue("ServerPort");
                    // Port 80 is the default even when HTTPS is chosen.
                    if (serverPort.IsEmptyItems())
                    {
                        serverPort = "80";
                    }
                    var serverKey = c?.RuntimeSettings?.TryGetValue("ServerKey");
                    var useHttpsString = c?.RuntimeSettings?.TryGetValue("UseHttps");
                    if (useHttpsString.IsEmptyItems())
                    {
                        useHttpsString = "False";
                    }
                    var protocol = "http";
                    // Only text that bool.TryParse reads as true, such as "True" or "true",
                    // selects https; anything else stays http.
                    if (bool.TryParse(useHttpsString, out var useHttps) && useHttps)
                    {
                        protocol = "https";
                    }
                    if (serverUrl.IsNotEmptyItems())
                    {
                        try
                        {
                            // FullUrl is cleared before testing, so a failed test leaves no
                            // earlier URL behind; the ID is not cleared.
                            c.RuntimeSettings["FullUrl"] = default;
                            if (Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
                            {
                                serverUrl = $"{protocol}://{uri.Host}:{serverPort}";
                            }
                            else
                            {
                                serverUrl = $"{protocol}://{serverUrl}:{serverPort}";
                            }
                            try
                            {
                                // Success needs a non-empty version string; the URL tested here is
                                // the one stored as FullUrl.
                                if (await this.IsServerValidAsync(serverUrl, string.Empty, 5 * 1000) is string version && version.IsNotEmptyItems())
                                {
                                    c.RuntimeSettings["FullUrl"] = serverUrl;
                                    c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                                    if (id.IsEmptyItems())
                                    {
                                        c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                    }

                                    // The success alert includes the server version, e.g. "v1.2".
                                    context.AlertCallback($"{this.Translate("Success", context)}{Environment.NewLine}version: v{version}{Environment.NewLine}");

                                    return null;
                                }

                                // A missing, unparsable or too-old version ends here, and the
                                // alert shows the URL that was tried.
                                context.AlertCallback($"{this.Translate("Fail", context)}{Environment.NewLine}{serverUrl}");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the version request are reported with the Fail
                                // text and message.
                                context.AlertCallback($"{this.Translate("Fail", context)} {ex.Message}");
                                return null;
                            }
                            context.AlertCallback($"1: {this.Translate("Success", context)}");
                        }
                        catch (Exception ex)
                        {
                            context.AlertCallback($"1: {this.Translate("Fail", context)} {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {                    
                    // Exceptions raised while reading settings are reported with only their
                    // message.
                    context.AlertCallback(ex.Message);
                }
                finally
                {

                    // Stopping the indicator in the finally block pairs it with the Start call on
                    // every path, including early returns.
                    c.Indicator?.Stop();
                }

                return null;
            };
        }
    }
}
