/*
 * Connects Premiumize to the player's runtime configuration. Each entry point builds a
 * PremiumizeFolderFileAccesssor from the context's "APIKey" pair and hands the work to it.
 * CreatePlaybackStreamAsync turns a saved entry URI under /transfers into a walk down nested
 * playlist folders until it reaches the file. InitDelegateMediaCategorizer registers an accessor
 * factory under RuntimeType. InitNativeHandler registers a connection check that queries the
 * account and stores an ID in the runtime settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class PremiumizeRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "Premiumize";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // The root accessor gets a null path, and IsRoot marks this folder as the top of the
            // tree.
            return new PremiumizePlaylistFolder(new PremiumizeFolderFileAccesssor(context.Pairs?.TryGetValue("APIKey"), null)) { IsRoot = true };
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            PremiumizeFolderFileAccesssor accesssor = new PremiumizeFolderFileAccesssor(context.Pairs?.TryGetValue("APIKey"), null);
            return await accesssor.DownloadAsync(context.Link);
        }

        public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            string api = context.Pairs?.TryGetValue("APIKey");
            // new Uri throws on a relative string, so Entry.Uri must be an absolute URI.
            Uri uri = new Uri(context.Entry.Uri);

            if (uri.LocalPath.StartsWith("/transfers"))
            {
                var root = new PremiumizePlaylistFolder(new PremiumizeFolderFileAccesssor(api, "transfers"));
                Queue<string> folders = new Queue<string>();
                foreach (var item in uri.Segments.Skip(2))
                {
                    folders.Enqueue(Uri.UnescapeDataString(item.Trim('/').Trim('\\')));
                }
                // The file name is also the last queued entry. Looking it up as a subfolder
                // normally fails, and that ends the walk with the file lookup below.
                string fileName = Uri.UnescapeDataString(uri.Segments.LastOrDefault());
                IPlayListFolder currentFolder = root;

                while (folders.Count > 0)
                {
                    string currentFileOrFolder = folders.Dequeue();
                    IPlayListFolder folder = (await currentFolder.GetPlaylistSubFoldersAsync())?.FirstOrDefault(c => c.Name == currentFileOrFolder);
                    // A name with no matching subfolder is treated as the end of the folder path,
                    // so the file is looked up in the current folder.
                    if (folder is null)
                    {
                        return await currentFolder.GetFileAsync(fileName);
                    }
                    else
                    {
                        currentFolder = folder;
                    }
                }
            }
            // Reached for URIs outside /transfers, or when every queued name matched a subfolder.
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {
            // The factory is stored under RuntimeType, so calling this again replaces the earlier
            // entry. It builds the accessor from the "APIKey" pair of the dictionary it is given,
            // with a null path.
            DelegateMediaCategorizer.IFolderFileAccesssors[this.RuntimeType] = async c =>
            {
                return new PremiumizeFolderFileAccesssor(c?.TryGetValue("APIKey"), null);
            };
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            context.NativeHandlers["ConnectPremiumizeConnection"] = async c =>
            {
                c.Indicator?.Start();

                try
                {
                    string dataID = c?.RuntimeSettings?.TryGetValue("ID");
                    string api = c?.RuntimeSettings?.TryGetValue("APIKey");
                    string customName = c?.RuntimeSettings?.TryGetValue("CustomName");
                    // With an empty key nothing is checked and no alert is shown; the indicator
                    // just starts and stops.
                    if (api.IsNotEmptyItems())
                    {
                        // Any exception from this account query is caught below and shown through
                        // AlertCallback with its message.
                        var info = await new PremiumizeNET.PremiumizeNETClient(api).Account.InfoAsync();
                        if (info != null)
                        {
                            c.RuntimeSettings["RuntimeType"] = RuntimeType;
                            // A non-empty existing ID is kept, so testing the same settings again
                            // does not change the ID.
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
                    // Runs whether the check succeeded, was skipped or threw, so the indicator
                    // never stays running.
                    c.Indicator?.Stop();
                }
                return null;
            };
        }
    }
}
