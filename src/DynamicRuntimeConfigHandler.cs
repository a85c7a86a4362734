/*
 * Sets up a runtime whose content comes from a DynamicFolderFileAccesssor built from key-value
 * settings. The root folder wraps such an accessor over the context pairs. The
 * TestDynamicAccesssorConnection handler builds one over the current settings and treats any
 * listed media file or folder as a working connection. On success it marks the settings with the
 * runtime type and an ID. Downloads and playback streams return null.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using static System.SystemExtension;
using static dalnefen.ScorpioPlayer.Core.SystemExtension;
using static dalnefen.Toolkit14.SystemExtension;
using static dalnefen.Toolkit14.IRuntimeConfigHandlerExtension;

namespace dalnefen.Toolkit14
{
    public class DynamicRuntimeConfigHandler : IRuntimeConfigHandler
    {

        /// <summary>
        /// The test handler writes this exact spelling as a literal, so the two must stay
        /// identical.
        /// </summary>
        public string RuntimeType { get { return "DynamicAccesssor"; } }

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return new DynamicPlaylistFolder(new DynamicFolderFileAccesssor(context.Pairs)) { IsRoot = true };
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

        internal static async Task<bool> TestDynamicAccessorAsync(Dictionary<string, string> pairs)
        {
            var accessor = new DynamicFolderFileAccesssor(pairs);
            // Both lists are always fetched, even when the files alone would decide the result.
            // Either list being non-empty returns true.
            var files = await accessor.GetMediaFileItemsAsync();
            var folders = await accessor.GetMediaFolderItemsAsync();
            if (files.IsNotEmptyItems() || folders.IsNotEmptyItems()) { return true; }

            return false;
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {

            context.NativeHandlers["TestDynamicAccesssorConnection"] = async (c) => {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var dynamicType = c.RuntimeSettings?.TryGetValue("DynamicType");
                    // A DynamicType setting is required. Without it the test fails at once and no
                    // accessor is built.
                    if (dynamicType.IsNotEmptyItems())
                    {
                        // The whole settings dictionary goes to the accessor, so any keys it reads
                        // come from the same settings that are then saved.
                        var dynamicResult = await TestDynamicAccessorAsync(c.RuntimeSettings);
                        if (dynamicResult)
                        {
                            c.RuntimeSettings["RuntimeType"] = "DynamicAccesssor";
                            // An existing ID is kept. A GUID is created only when none was set.
                            if (id.IsEmptyItems()) { c.RuntimeSettings["ID"] = Guid.NewGuid().ToString(); }
                            context.AlertCallback(Translate("Success", context) + Environment.NewLine);
                            return null;
                        }
                    }
                    // Reached when DynamicType is empty or the accessor lists neither files nor
                    // folders.
                    context.AlertCallback(Translate("Failed", context) + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    // Stops the indicator on success, failure and exception alike.
                    c.Indicator?.Stop();
                }
                return null;
            };
        }
    }
}
