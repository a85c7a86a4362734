/*
 * Registers an NFS runtime type that exposes an NFS client as a root playlist folder and installs
 * a "TestNFSConnection" native handler. Both paths get their client from TryGetNFSClient, using
 * settings pairs and the shared context Container. The folder is created only for a connected
 * client. The test counts a connection as good when the client lists at least one exported device,
 * then writes the runtime type and, if missing, a new ID into the caller's settings.
 */
using dalnefen.Toolkit14;
using System;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    using global::SMBLibrary;
    using dalnefen.ScorpioPlayer.Core;
    using FluentFTP;

    public class NFSRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "NFS";
        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // A missing client or one that is not connected yields null instead of a folder.
            if (context.Pairs?.TryGetNFSClient(context.Container) is INFSClientWrapper client
                && client.IsConnected)
            {
                // The bridge file receives the current client plus a delegate that repeats the
                // same lookup with the same pairs and container.
                return new NFS2PlaylistFolder(new NFS2FolderFileAccesssor(smbFile: new NFSBridgeFile(client, () => context.Pairs?.TryGetNFSClient(context.Container))))
                {
                    IsRoot = true,
                };
            }
            return default;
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
            context.NativeHandlers["TestNFSConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    // Uses this handler's settings but the outer context's Container; no client or
                    // an empty export list falls through to the final return with no alert.
                    if (c?.RuntimeSettings?.TryGetNFSClient(context.Container) is INFSClientWrapper instance
                        && instance.GetExportedDevices().IsNotEmptyItems())
                    {
                        c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                        if (id.IsEmptyItems())
                        {
                            c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                        }
                        context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}");
                        return default;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the client lookup or the export listing are reported as
                    // their message text.
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    c.Indicator?.Stop();
                }
                return default;
            };
        }
    }
}
