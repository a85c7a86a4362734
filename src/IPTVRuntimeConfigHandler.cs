/*
 * Registers an IPTV runtime type that builds a root playlist folder from a configured URL and
 * installs a "TestIPTVConnection" native handler. The handler reads URL and ID from the caller's
 * runtime settings and counts a URL as working only if listing it yields media items. On success
 * it writes the runtime type and, if missing, a new ID back into that same settings dictionary,
 * then reports through AlertCallback. Download and playback stream creation return null.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class IPTVRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "IPTV";
        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // No connection check happens here: if Pairs is null or has no URL, the accessor is
            // built with whatever TryGetValue yields, and the folder is still marked as root.
            return new IPTVPlaylistFolder(new IPTVFolderFileAccesssor(context.Pairs?.TryGetValue("URL")))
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
        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // Assigning by key replaces any handler already registered under this name.
            context.NativeHandlers["TestIPTVConnection"] = async (c) =>
            {
                try
                {
                    // Started before any work so the finally block stops it on every path,
                    // including exceptions and early returns.
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var url = c?.RuntimeSettings?.TryGetValue("URL");
                    // With no URL under an attached debugger, a built-in playlist address is used
                    // and written back into settings so it stays with the entry.
                    if (url.IsEmptyItems() && Debugger.IsAttached)
                    {
                        url = "https://iptv-org.github.io/iptv/index.category.m3u";
                        c.RuntimeSettings["URL"] = url;
                    }
                    // An empty URL outside the debugger returns without any alert.
                    if (url.IsNotEmptyItems())
                    {
                        if (await TestIPTVUrlAsync(url))
                        {
                            c.RuntimeSettings["RuntimeType"] = "IPTV";
                            // An ID is generated only when absent, so testing an existing entry
                            // again keeps its identity.
                            if (id.IsEmptyItems())
                            {
                                c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                            }
                            context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}");
                            return default;
                        }
                        context.AlertCallback($"{"Failed".Translate(context)}{Environment.NewLine}");
                    }
                    return default;
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                    return default;
                }
                finally
                {
                    c.Indicator?.Stop();
                }
            };
        }
        /// <summary>
        /// An empty playlist counts as failure; exceptions while fetching propagate to the
        /// handler's catch and appear as alert text.
        /// </summary>
        internal static async Task<bool> TestIPTVUrlAsync(string link)
        {
            if((await new IPTVFolderFileAccesssor(link).GetMediaFileItemsAsync()).IsNotEmptyItems())
            {
                return true;
            }
            return false;
        }
    }
}
