/*
 * Connects the EMBY and JELLYFIN server runtimes to the player through two handlers that differ
 * only in runtime name, content-source tag, root folder type and native handler name. Each handler
 * reads FullUrl, APIKey, UserName and Password from the context pairs, then builds either a root
 * folder or a single-item accessor for playback. Both connection tests share
 * TestJellyfinEmbyAsync. It builds a URL from the settings, probes the server through
 * IsServerValidAsync and, on success, writes FullUrl, RuntimeType and, if missing, a new ID back
 * into the settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.Toolkit;

namespace dalnefen.Toolkit14
{
    public class EMBYRuntimeConfigHandler
    :IRuntimeConfigHandler
    {
        public string RuntimeType => "EMBY";

        public ScorpioPlayer.Core.IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // A null context or Pairs gives null for every value; the API key is read second but
            // passed last, matching the constructor's parameter order.
            var url = context?.Pairs?.TryGetValue("FullUrl");
            var apiKey = context?.Pairs?.TryGetValue("APIKey");
            var userName = context?.Pairs?.TryGetValue("UserName");
            var password = context?.Pairs?.TryGetValue("Password");

            return new EMBYPlaylistFolder(url, userName, password, apiKey){ IsRoot = true };
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<ScorpioPlayer.Core.INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            var key = context.TheFile.Key;
            var url = context?.Pairs?.TryGetValue("FullUrl");
            var apiKey = context?.Pairs?.TryGetValue("APIKey");
            var userName = context?.Pairs?.TryGetValue("UserName");
            var password = context?.Pairs?.TryGetValue("Password");
            // The file's Key becomes the accessor's ItemIds filter, so only that item is fetched;
            // the first result that is a stream is returned, otherwise null.
            var fileItems = await new JellyfinFolderFileAccesssor(url, userName, password, apiKey){ ContentSource = ScorpioPlayer.Core.ContentSource.EMBY, ItemIds = key.AsArrayEX()}.GetMediaFileItemsAsync();

            return fileItems.FirstOrDefault() as ScorpioPlayer.Core.INamedRandomAccessStream;
        }

        public void InitDelegateMediaCategorizer()
        {

        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // Registers the EMBY connection test under its own handler name; the shared test falls
            // back to port 8096 when no port is set.
            context.NativeHandlers["TestEMBYConnection"] = async c => {
                return await JELLYFINRuntimeConfigHandler.TestJellyfinEmbyAsync(context, c, 8096, RuntimeType);
            };
        }
    }

    public class JELLYFINRuntimeConfigHandler
    :IRuntimeConfigHandler
    {
        public string RuntimeType => "JELLYFIN";

        public ScorpioPlayer.Core.IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            var url = context?.Pairs?.TryGetValue("FullUrl");
            var apiKey = context?.Pairs?.TryGetValue("APIKey");
            var userName = context?.Pairs?.TryGetValue("UserName");
            var password = context?.Pairs?.TryGetValue("Password");

            return new JELLYFINPlaylistFolder(url, userName, password, apiKey){ IsRoot = true };
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<ScorpioPlayer.Core.INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            var key = context.TheFile.Key;
            var url = context?.Pairs?.TryGetValue("FullUrl");
            var apiKey = context?.Pairs?.TryGetValue("APIKey");
            var userName = context?.Pairs?.TryGetValue("UserName");
            var password = context?.Pairs?.TryGetValue("Password");
            // Same lookup as the EMBY handler, except the accessor is tagged JELLYFIN.
            var fileItems = await new JellyfinFolderFileAccesssor(url, userName, password, apiKey){ ContentSource = ScorpioPlayer.Core.ContentSource.JELLYFIN, ItemIds = key.AsArrayEX()}.GetMediaFileItemsAsync();

            return fileItems.FirstOrDefault() as ScorpioPlayer.Core.INamedRandomAccessStream;
        }

        public void InitDelegateMediaCategorizer()
        {

        }

        /// <summary>
        /// Counts the server as reachable when it returns any folders, or failing that any files,
        /// and returns their names as a JSON string; null means neither query produced items.
        /// </summary>
        public static async Task<string> IsServerValidAsync(string serverUrl, string username, string password, string serverKey, int timeout = 5000)
        {
            var folder = new JellyfinFolderFileAccesssor(serverUrl, username, password, serverKey);
            var fileItems = await folder.GetMediaFolderItemsAsync();
            if(fileItems.IsNotEmptyItems() == true)
            {
                return fileItems.Select(c => { return c.MediaItemName; }).ToArray().ToJSONString(true, true);
            }
            var itemFiles = await folder.GetMediaFileItemsAsync();
            if(itemFiles.IsNotEmptyItems() == true)
            {
                return itemFiles.Select(c => { return c.MediaItemName; }).ToArray().ToJSONString(true, true);
            }
            return null;
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // The shared test receives this handler's RuntimeType, so a successful test stamps
            // JELLYFIN into the settings.
            context.NativeHandlers["ConnectJELLYFINConnection"] = async c => {
                return await TestJellyfinEmbyAsync(context, c, 8096, RuntimeType);
            };
        }

        /// <summary>
        /// Returns null on every path. The outcome reaches the user through AlertCallback and the
        /// caller through the RuntimeSettings it writes. Any exception is reported as a failure,
        /// and the finally block stops the indicator even then.
        /// </summary>
        public static async Task<NativeHandlerInvokeResult> TestJellyfinEmbyAsync(NativeHandlerRuntimeConfigHandlerContext context, SetttingsGroupEventArgs c, int defaultPort, string RuntimeType)
        {
            try
            {
                c.Indicator?.Start();

                var id = c?.RuntimeSettings?.TryGetValue("ID");
                var serverUrl = c?.RuntimeSettings?.TryGetValue("ServerUrl");
                var apiKey = c?.RuntimeSettings?.TryGetValue("APIKey");
                var userName = c?.RuntimeSettings.TryGetValue("UserName");
                var password = c?.RuntimeSettings.TryGetValue("Password");
                var serverPort = c?.RuntimeSettings?.TryGetValue("ServerPort");
                // A missing port falls back to defaultPort, and a missing or unparsable UseHttps
                // value means plain http.
                if(serverPort.IsEmptyItems() == true)
                {
                    serverPort = defaultPort.ToString();
                }
                var serverKey = c?.RuntimeSettings?.TryGetValue("ServerKey");
                var useHttpsString = c?.RuntimeSettings?.TryGetValue("UseHttps");
                if(useHttpsString.IsEmptyItems() == true)
                {
                    useHttpsString = "False";
                }
                var protocol = "http";
                var useHttps = false;
                if(bool.TryParse(useHttpsString, out useHttps) == true && useHttps == true)
                {
                    protocol = "https";
                }
                // With no ServerUrl, nothing is probed or alerted and the settings stay as they
                // were.
                if(serverUrl.IsNotEmptyItems() == true)
                {
                    // FullUrl is cleared before probing so that a failed test leaves no earlier
                    // URL behind.
                    c.RuntimeSettings["FullUrl"] = null;

                    if(Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) == true)
                    {
                        serverUrl = $"{protocol}://{uri.Host}:{serverPort}";
                    }
                    else
                    {
                        serverUrl = $"{protocol}://{serverUrl}:{serverPort}";
                    }
                    // The probe result, a JSON list of names, is what the success alert shows
                    // after "version: v"; any non-empty result counts as success.
                    var version = await IsServerValidAsync(serverUrl, userName, password, apiKey);

                    if(version.IsNotEmptyItems() == true)
                    {
                        c.RuntimeSettings["FullUrl"] = serverUrl;
                        c.RuntimeSettings["RuntimeType"] = RuntimeType;
                        // An existing ID is kept, so re-testing a saved connection does not
                        // replace it.
                        if(id.IsEmptyItems() == true)
                        {
                            c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                        }
                        context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}version: v{version}{Environment.NewLine}");
                        return null;
                    }
                    else
                    {
                        context.AlertCallback($"{"Fail".Translate(context)}{Environment.NewLine}{serverUrl}");
                    }
                }
            }
            catch (Exception ex)
            {
                context.AlertCallback($"{"Fail".Translate(context)} {ex.Message}");
            }
            finally
            {
                c.Indicator?.Stop();
            }

            return null;
        }
    }
}
