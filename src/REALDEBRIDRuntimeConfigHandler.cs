/*
 * Connects REALDEBRID to the player's runtime configuration. A single helper builds every accessor
 * from the context pairs, using either an API key or client and token values. The root folder,
 * downloads, playback resolution and the delegate factory all go through that helper.
 * CreatePlaybackStreamAsync resolves entry URIs under /torrents or /downloads by walking the
 * folder tree segment by segment. InitNativeHandler registers a connection test that checks only
 * the API key, and on success it stores an ID and the runtime type.
 */
using dalnefen.ScorpioPlayer.Core;
using RDNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class REALDEBRIDRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "REALDEBRID";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return new REALDEBRIDPlaylistFolder(CreateREALDEBRIDFolderFileAccesssor(context)) { IsRoot = true };
        }

        /// <summary>
        /// A non-empty APIKey pair takes precedence, and the client and token pairs are then
        /// ignored. Otherwise all four are read, and any of them may be null. A null folder gives
        /// the root accessor; CreatePlaybackStreamAsync passes "torrents" or "downloads".
        /// </summary>
        private REALDEBRIDFolderFileAccesssor CreateREALDEBRIDFolderFileAccesssor(PairsRuntimeConfigHandlerContext context,string folder=null)
        {
            string api = context.Pairs?.TryGetValue("APIKey");
            if (api.IsNotEmptyItems())
            {
                return new REALDEBRIDFolderFileAccesssor(api, folder);
            }
            else {
                string client_id= context.Pairs?.TryGetValue("ClientId");
                string client_secret = context.Pairs?.TryGetValue("ClientSecret");
                string access_token = context.Pairs?.TryGetValue("access_token");
                string refresh_token = context.Pairs?.TryGetValue("refresh_token");

                return new REALDEBRIDFolderFileAccesssor(client_id, client_secret, access_token, refresh_token,folder);
            }

        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return await CreateREALDEBRIDFolderFileAccesssor(context).DownloadAsync(context.Link);
        }

        public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            Uri uri = new Uri(context.Entry.Uri);

            // Any other path falls through to return null.
            if (uri.LocalPath.StartsWith("/torrents") || uri.LocalPath.StartsWith("/downloads"))
            {
                string root = null;

                if (uri.LocalPath.StartsWith("/downloads"))
                {
                    root = "downloads";
                }
                // The two prefixes cannot both match, so root ends up as exactly one of the two
                // names.
                if (uri.LocalPath.StartsWith("/torrents"))
                {
                    root = "torrents";
                }
                var rootFolder = new REALDEBRIDPlaylistFolder(CreateREALDEBRIDFolderFileAccesssor(context, root));
                Queue<string> folders = new Queue<string>();
                // Skipping two segments drops "/" and the root segment. For example,
                // /downloads/Movie/file.mkv queues "Movie" and "file.mkv".
                foreach (var item in uri.Segments.Skip(2))
                {
                    folders.Enqueue(Uri.UnescapeDataString(item.Trim('/').Trim('\\')));
                }
                string fileName = Uri.UnescapeDataString(uri.Segments.LastOrDefault());
                IPlayListFolder currentFolder = rootFolder;

                // The loop runs only while the dequeued value is a non-null string.
                while (folders.DequeueOrDefaultEX() is string currentFileOrFolder)
                {
                    // Each level lists its subfolders again, so a path n folders deep costs n
                    // listings. The final GetFileAsync then fetches a link for every file in the
                    // last folder reached.
                    IPlayListFolder folder = (await currentFolder.GetPlaylistSubFoldersAsync())?.FirstOrDefault(c => c.Name == currentFileOrFolder);
                    if (folder is null)
                    {
                        // The first name that matches no subfolder ends the walk, and the file is
                        // looked up by the last URI segment.
                        return await currentFolder.GetFileAsync(fileName);
                    }
                    else
                    {
                        currentFolder = folder;
                    }
                }
            }
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {
            // Wraps the raw pairs in a context so the factory follows the same API key or token
            // rule as every other entry point.
            DelegateMediaCategorizer.IFolderFileAccesssors[this.RuntimeType] = async c =>
            {
                return CreateREALDEBRIDFolderFileAccesssor(new PairsRuntimeConfigHandlerContext() { Pairs = c });
            };
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // Only the APIKey setting is tested, so settings that rely on client and token values
            // raise no alert here.
            context.NativeHandlers["TestREALDEBRIDConnection"] = async c =>
            {
                c.Indicator?.Start();

                try
                {
                    string dataID = c?.RuntimeSettings?.TryGetValue("ID");
                    string api = c?.RuntimeSettings?.TryGetValue("APIKey");
                    string customName = c?.RuntimeSettings?.TryGetValue("CustomName");
                    if (api.IsNotEmptyItems())
                    {
                        RdNetClient client = new RdNetClient();
                        client.UseApiAuthentication(api);
                        // An exception from this user query is caught below and its message is
                        // shown through AlertCallback.
                        var info = await client.User.GetAsync();
                        if (info != null)
                        {
                            c.RuntimeSettings["RuntimeType"] = RuntimeType;
                            // A non-empty existing ID is kept, so testing again does not replace
                            // it.
                            c.RuntimeSettings["ID"] = dataID.IfEmptyUse(Guid.NewGuid().ToString());
                            context.AlertCallback(context.TranslatableCallback(UniformExtension.ToTranslatable("Success")) + Environment.NewLine + info.ToJSONString(true, true));
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    // Stops the indicator whatever the outcome, including when the key is empty or
                    // the query threw.
                    c.Indicator?.Stop();
                }
                return null;
            };
        }
    }
}
