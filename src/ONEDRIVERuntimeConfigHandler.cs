/*
 * Serves the "ONEDRIVE" playlist runtime with the same OneDrive folder and stream types as
 * ONEDRIVEB. The difference is that the refresh token is read from the "refresh_token" key rather
 * than "RefreshToken". No native handler is registered, downloading returns null and categorizer
 * setup does nothing.
 */
namespace dalnefen.Toolkit14
{
    using dalnefen.ScorpioPlayer.Core;
    using KoenZomers.OneDrive.Api;
    using System.Threading.Tasks;

    public class ONEDRIVERuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "ONEDRIVE";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            var clientId = context.Pairs?.TryGetValue("ClientId");
            var clientSecret = context.Pairs?.TryGetValue("ClientSecret");
            var path = context.Pairs?.TryGetValue("Path");
            // The lower-case "refresh_token" key distinguishes this runtime's pairs from
            // ONEDRIVEB's "RefreshToken".
            var refresh_token = context.Pairs?.TryGetValue("refresh_token");
            var scope = context.Pairs?.TryGetValue("scope");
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
            // Pairs is indexed directly here, unlike the null-tolerant lookups in
            // CreateRootFolder.
            var clientId = context.Pairs["ClientId"];
            var clientSecret = context.Pairs["ClientSecret"];
            var refresh_token = context.Pairs["refresh_token"];
            var od = new ONEDRIVEFolderFileAccesssor(clientId, clientSecret, refresh_token, context.Parsed.LocalPath);
            // A null result means the item has no download link capability or its link was null.
            if (await od.GetMediaFileItemAsync() is IHasDownloadLink fileItem)
            {
                var link = await fileItem.GetDownloadLinkAsync();
                if (link is not null)
                {
                    return new HttpNamedStream(link, context.TheFile.Size, context.TheFile.FileName, null);
                }
            }
            return null;
        }

        public void InitDelegateMediaCategorizer()
        {

        }

        /// <summary>
        /// Nothing is registered, so this runtime offers no connection test.
        /// </summary>
        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {

        }
    }
}
