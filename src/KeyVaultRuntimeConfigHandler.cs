/*
 * Registers a "KEYVAULT" runtime type that has no folder, download or stream behaviour and
 * installs a "TestKeyVaultConnection" native handler. That handler contacts nothing: it accepts
 * the entry when UserName is non-empty, stamps the runtime type and a new ID if missing into the
 * caller's settings, and reports Success or Failed through AlertCallback.
 */
using Renci.SshNet;
using System;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    using dalnefen.ScorpioPlayer.Core;
    using dalnefen.Toolkit14;

    public class KeyVaultRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "KEYVAULT";
        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return null;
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
            context.NativeHandlers["TestKeyVaultConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var userName = c?.RuntimeSettings?.TryGetValue("UserName");
                    var password = c?.RuntimeSettings?.TryGetValue("Password");
                    var description = c?.RuntimeSettings?.TryGetValue("Description");
                    var note = c?.RuntimeSettings?.TryGetValue("Note");
                    // A non-empty UserName is the sole condition for success.
                    if (userName.IsNotEmptyItems())
                    {
                        // Taking the value from RuntimeType keeps the stored type identical to the
                        // one this handler registers under.
                        c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                        if (id.IsEmptyItems())
                        {
                            c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                        }
                        context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}");
                    }
                    else
                    {
                        // Unlike the other test handlers, missing input produces a Failed alert
                        // rather than silence.
                        context.AlertCallback($"{"Failed".Translate(context)}{Environment.NewLine}");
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
                // The only return: the catch reports the exception message and then falls through
                // to here after the finally block.
                return default;
            };
        }
    }
}
