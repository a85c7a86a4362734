/*
 * Exposes an AllDebrid account as a playlist source under the runtime type "ALLDEBRID". The root
 * folder, downloads, stream creation and the media categorizer each build an
 * ALLDEBRIDFolderFileAccesssor from the "ClientId" and "APIKey" pairs they are given. The
 * "ConnectALLDEBRIDConnection" native handler checks an API key by fetching the user. On success
 * it writes the client ID, runtime type and an ID back into the runtime settings.
 */
using AllDebridNET;
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class ALLDEBRIDRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "ALLDEBRID";

        public ScorpioPlayer.Core.IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return new ALLDEBRIDPlaylistFolder(new ALLDEBRIDFolderFileAccesssor(context.Pairs?.TryGetValue("ClientId"),
                context.Pairs?.TryGetValue("APIKey")))
            {
                IsRoot = true,
            };
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            var fileAccesssor = new ALLDEBRIDFolderFileAccesssor(context.Pairs?.TryGetValue("ClientId"),
                context.Pairs?.TryGetValue("APIKey"));
            return await fileAccesssor.DownloadAsync(context.Link);
        }

        /// <summary>
        /// Only paths starting with "/torrents" are resolved; any other path returns null. Segments
        /// after the first two are walked as folder names from a torrents root. For
        /// "/torrents/Show/S1/ep.mkv" it walks Show, then S1. Because "ep.mkv" is not a subfolder,
        /// GetFileAsync("ep.mkv") runs in S1. If every segment matches a folder, the loop ends and
        /// null is returned.
        /// </summary>
        public async Task<ScorpioPlayer.Core.INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            var clientId = context.Pairs?.TryGetValue("ClientId");
            var apiKey = context.Pairs?.TryGetValue("APIKey");
            var uri = new Uri(context.Entry.Uri);
            var localPath = uri.LocalPath;
            if (localPath.StartsWith("/torrents"))
            {
                var root = new ALLDEBRIDPlaylistFolder(new ALLDEBRIDFolderFileAccesssor(clientId, apiKey, "torrents"));
                var folders = new Queue<string>();
                foreach (var item in uri.Segments.Skip(2))
                {
                    folders.Enqueue(Uri.UnescapeDataString(item.Trim('/').Trim('\\')));
                }
                var fileName = Uri.UnescapeDataString(uri.Segments.LastOrDefault());
                ScorpioPlayer.Core.IPlayListFolder currentFolder = root;
                while (folders.Count > 0)
                {
                    var currentFileOrFolder = folders.Dequeue();
                    var folder = (await currentFolder.GetPlaylistSubFoldersAsync())?.FirstOrDefault(c => c.Name == currentFileOrFolder);
                    if (folder != null)
                    {
                        currentFolder = folder;
                    }
                    else
                    {
                        return await currentFolder.GetFileAsync(fileName);
                    }
                }
            }
            return null;

        }

        public void InitDelegateMediaCategorizer()
        {
            // Lets the categorizer build an accessor for this runtime type from a settings
            // dictionary.
            DelegateMediaCategorizer.IFolderFileAccesssors[RuntimeType] = async (c) =>
            {
                return new ALLDEBRIDFolderFileAccesssor(c?.TryGetValue("ClientId"), c?.TryGetValue("APIKey"));
            };
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // When CustomName is empty, the client ID falls back to "iOS/Android". An existing ID
            // is kept; otherwise a new GUID is stored. Nothing is written if the key is empty or
            // the user lookup returns null. Errors are shown through AlertCallback, and the
            // indicator stops in finally either way.
            context.NativeHandlers["ConnectALLDEBRIDConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var apiKey = c?.RuntimeSettings?.TryGetValue("APIKey");
                    var customName = c?.RuntimeSettings?.TryGetValue("CustomName");
                    var clientId = customName.IfEmptyUse("iOS/Android");
                    if (apiKey.IsNotEmptyItems())
                    {
                        var user = await new AllDebridNETClient(clientId, apiKey).User.GetAsync();
                        if (user != null)
                        {
                            c.RuntimeSettings["ClientId"] = clientId;
                            c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                            c.RuntimeSettings["ID"] = id.IfEmptyUse(Guid.NewGuid().ToString());
                            context.AlertCallback(context.TranslatableCallback(UniformExtension.ToTranslatable("Success")) + Environment.NewLine + user.ToJSONString(true, true));
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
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
