/*
 * Connects the "ONEDRIVEB" playlist runtime to OneDrive through a client id, a client secret and a
 * refresh token kept as string pairs. Root folders are built from the stored pairs. Playback
 * streams are opened by resolving the file's download link and wrapping it in an HTTP stream. A
 * native handler named "TestOneDriveBConnection" checks the credentials by listing a folder, and
 * only then writes them back into the runtime settings. Downloading returns null and media
 * categorizer setup does nothing.
 */
namespace dalnefen.Toolkit14
{
    using dalnefen.ScorpioPlayer.Core;
    using KoenZomers.OneDrive.Api;
    using Newtonsoft.Json;
    using System;
    using System.Diagnostics;
    using static System.SystemExtension;
    using System.Threading.Tasks;
    using System.Web;

    public class ONEDRIVEBRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "ONEDRIVEB";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // Each lookup goes through `?.`, so a null Pairs gives null for every value instead of
            // throwing.
            var clientId = context.Pairs?.TryGetValue("ClientId");
            var clientSecret = context.Pairs?.TryGetValue("ClientSecret");
            var path = context.Pairs?.TryGetValue("Path");
            var refresh_token = context.Pairs?.TryGetValue("RefreshToken");
            var scope = context.Pairs?.TryGetValue("scope");
            // The folder is marked as root so the player treats it as the top of this source's
            // tree.
            return new ONEDRIVEBPlaylistFolder(clientId, clientSecret, refresh_token, path, scope)
            {
                IsRoot = true
            };
        }

        public async Task<string>
            DownloadAsync(Toolkit14.DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<INamedRandomAccessStream>
            CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            // Unlike CreateRootFolder, Pairs is indexed directly here, with no null check and no
            // TryGetValue.
            var clientId = context.Pairs["ClientId"];
            var clientSecret = context.Pairs["ClientSecret"];
            var refresh_token = context.Pairs["RefreshToken"];
            var od = new ONEDRIVEFolderFileAccesssor(clientId, clientSecret, refresh_token, context.Parsed.LocalPath);
            // Null is returned both when the item does not implement IHasDownloadLink and when it
            // yields no link.
            if (await od.GetMediaFileItemAsync() is IHasDownloadLink fileItem)
            {
                var link = await fileItem.GetDownloadLinkAsync();
                if (link is not null)
                {
                    // Size and file name come from context.TheFile, not from the OneDrive item.
                    return new HttpNamedStream(link, context.TheFile.Size, context.TheFile.FileName, null);
                }
            }
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {

        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // Every path through this handler returns null, and the indicator is stopped in the
            // finally block whether the test succeeds or throws.
            context.NativeHandlers["TestOneDriveBConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var clientId = c.RuntimeSettings?.TryGetValue("ClientId");
                    var clientSecret = c.RuntimeSettings?.TryGetValue("ClientSecret");
                    var path = c.RuntimeSettings?.TryGetValue("Path");
                    var refresh_token = c.RuntimeSettings?.TryGetValue("RefreshToken");
                    var scope = c.RuntimeSettings?.TryGetValue("scope");
                    // With a debugger attached, the stored id, secret and token are replaced by
                    // the fixed literals below, and a null path becomes empty.
                    if (Debugger.IsAttached)
                    {
                        clientId = "YOUR_CLIENT_ID";
                        clientSecret = "YOUR_CLIENT_SECRET";
                        refresh_token = "YOUR_REFRESH_TOKEN";
                        path ??= "";
                    }
                    // With an empty client id nothing is attempted and no alert is shown.
                    if (clientId.IsNotEmptyItems())
                    {
                        try
                        {
                            try
                            {
                                var folder = new ONEDRIVEBPlaylistFolder(clientId, clientSecret, refresh_token, path, scope);
                                // Listing subfolders and then files serves as the connection test,
                                // and any exception from either goes to the catch below as "Fail".
                                // The settings are written only after both calls succeed.
                                await folder.GetPlaylistSubFoldersAsync();
                                await folder.GetFilesAsync();
                                c.RuntimeSettings["ClientId"] = clientId;
                                c.RuntimeSettings["ClientSecret"] = clientSecret;
                                c.RuntimeSettings["Path"] = path;
                                c.RuntimeSettings["RefreshToken"] = refresh_token;
                                c.RuntimeSettings["RuntimeType"] = RuntimeType;
                                // A new ID is generated only when none is stored, so testing again
                                // keeps the same ID.
                                if (id.IsEmptyItems())
                                {
                                    c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                }
                                context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine} Token Expires In:{Environment.NewLine}");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                context.AlertCallback($"{"Fail".Translate(context)} {ex.Message}");
                                return null;
                            }
                            context.AlertCallback($"1: {"Success".Translate(context)}");
                        }
                        catch (Exception ex)
                        {
                            context.AlertCallback($"1: {"Fail".Translate(context)} {ex.Message}");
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
