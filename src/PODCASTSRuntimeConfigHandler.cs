/*
 * Serves the "PODCASTS" playlist runtime, which reads a feed from a URL stored in the settings.
 * The root folder wraps a feed accessor built from that URL. The native handler
 * "TestPODCASTSConnection" validates the URL through TryLoadFeedAsync and, on success, records the
 * feed's title and an ID. Playback stream creation and downloading both return null here.
 */
namespace dalnefen.Toolkit14
{
    using dalnefen.ScorpioPlayer.Core;
    using static System.SystemExtension;
    using System.Net.Http;


    using System.Threading.Tasks;

    using System;
    using System.Net.Http.Headers;

    public class PODCASTSRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "PODCASTS";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {

            // Pairs is used without `?.`, so a null Pairs throws here.
            var accessor = new PODCASTSFolderFileAccesssor(context.Pairs.TryGetValue("URL"));
            var folder = new PODCASTSPlaylistFolder(accessor);
            folder.IsRoot = true;
            return folder;
        }

        public async Task<string>
            DownloadAsync(Toolkit14.DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<INamedRandomAccessStream>
            CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {

        }

        /// <summary>
        /// Both files and folders are always fetched, and the feed counts as loaded if either list
        /// has items. For example, a feed with three episodes and no folders returns (true,
        /// accessor.Title), while one with neither returns (false, empty).
        /// </summary>
        internal static async Task<(bool, string)> TryLoadFeedAsync(string link)
        {
            var accessor = new PODCASTSFolderFileAccesssor(link);
            var files = await accessor.GetMediaFileItemsAsync();
            var folders = await accessor.GetMediaFolderItemsAsync();
            if (files.IsNotEmptyItems() ||
                folders.IsNotEmptyItems())
            {
                return (true, accessor.Title);
            }
            return (false, string.Empty);
        }
        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {

            context.NativeHandlers["TestPODCASTSConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var link = c.RuntimeSettings?.TryGetValue("URL");
                    // With an empty URL nothing is loaded and no alert is shown.
                    if (link.IsNotEmptyItems())
                    {

                        var feed = await TryLoadFeedAsync(link);
                        if (feed.Item1)
                        {
                            c.RuntimeSettings["RuntimeType"] = RuntimeType;
                            // The title is written only when non-empty, so an existing title
                            // survives a feed that has none.
                            if (feed.Item2.IsNotEmptyItems())
                            {
                                c.RuntimeSettings["Title"] = feed.Item2;
                            }

                            // An ID is created only if absent, which keeps the entry's identity
                            // stable across repeated tests.
                            if (id.IsEmptyItems())
                            {
                                c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                            }
                            context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}");
                            return null;
                        }
                        else
                        {
                            // After this alert control falls through to the final return null.
                            context.AlertCallback($"{"Failed".Translate(context)}{Environment.NewLine}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from fetching the feed land here, and only their message is
                    // shown.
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
