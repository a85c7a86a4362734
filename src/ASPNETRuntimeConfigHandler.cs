/*
 * Registers a web file-server runtime. CreateRootFolder wraps the saved URL in a root
 * ASPNETPlaylistFolder. The TestASPNETConnection native handler checks that URL by loading it with
 * AngleSharp and looking for elements of class file or directory. On success the handler records
 * the runtime type and, if needed, an ID in the settings. Downloads and playback streams are not
 * provided, and both return null.
 */
using AngleSharp;
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static System.SystemExtension;
using static dalnefen.ScorpioPlayer.Core.SystemExtension;
using static dalnefen.Toolkit14.SystemExtension;
using static dalnefen.Toolkit14.IRuntimeConfigHandlerExtension;
using System.Diagnostics;

namespace dalnefen.Toolkit14
{
    public class ASPNETRuntimeConfigHandler : IRuntimeConfigHandler
    {

        public string RuntimeType { get { return "ASPNET"; } }

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // The folder is built from the "URL" pair, the same key that the connection test
            // checks and writes.
            return new ASPNETPlaylistFolder(context.Pairs?.TryGetValue("URL")) { IsRoot = true };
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

        private async Task<bool> TestFileServerAsync(string link)
        {
            // The default loader lets AngleSharp fetch the document from the address rather than
            // parse a given string.
            var config = Configuration.Default.WithDefaultLoader();
            // A null link is turned into an empty address before it is opened.
            var address = link ?? "";

            // Asynchronously get the document in a new context using the configuration
            var document = await BrowsingContext.New(config).OpenAsync(address);

            // This CSS selector gets the desired content
            var cellSelector = ".file";
            var cellSelector2 = ".directory";

            // Perform the query to get all cells with the content
            var cells = document.QuerySelectorAll(cellSelector);
            var cells2 = document.QuerySelectorAll(cellSelector2);

            // A page counts as a valid listing when it holds at least one file or directory entry.
            // An empty folder on a working server therefore still fails the test.
            return cells.Any() || cells2.Any();
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {

            context.NativeHandlers["TestASPNETConnection"] = async (c) => {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var link = c.RuntimeSettings?.TryGetValue("URL");
                    // While a debugger is attached, an empty URL is replaced with a built-in
                    // default and written back. The settings then hold the address that was
                    // actually tested.
                    if (link.IsEmptyItems() && Debugger.IsAttached) { link = "http://files.example/dl/"; c.RuntimeSettings["URL"] = link; }
                    if (link.IsNotEmptyItems())
                    {
                        var result = await TestFileServerAsync(link);
                        if (result)
                        {
                            c.RuntimeSettings["RuntimeType"] = RuntimeType;
                            if (id.IsEmptyItems()) { c.RuntimeSettings["ID"] = Guid.NewGuid().ToString(); }
                            context.AlertCallback(Translate("Success", context) + Environment.NewLine);
                            return null;
                        }
                    }
                    // Reached when the URL is empty or the page shows no file or directory
                    // entries. Exceptions from loading are reported by their message instead.
                    context.AlertCallback(Translate("Failed", context) + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    // Stops the indicator on every exit, including the early success return.
                    c.Indicator?.Stop();
                }
                return null;
            };
        }

    }
}
