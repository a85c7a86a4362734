/*
 * Connects the player to a Synology NAS. DownloadAsync logs in with the URL, UserName and Password
 * pairs, queues the link as one Download Station task, logs out and returns the create result as
 * JSON. InitNativeHandler registers a connection test that builds the URL from runtime settings,
 * lists the NAS shares and, on success, writes the runtime type, URL and an ID back into those
 * settings. Creating a root folder or a playback stream returns null here.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Synology.Api.Client;
using Synology.Api.Client.Apis.DownloadStation.Task.Models;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14
{
    public class SynologyRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "SYNOLOGY";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            // A link marked KeepInstantOnly returns null without contacting the NAS.
            if (context?.Link?.KeepInstantOnly == true)
            {
                return null; //we don't want to download it first, we need download it by native app.
            }
            // A missing key yields a null value, which is passed on to the client unchanged.
            var url = context.Pairs?.TryGetValue("URL");
            var userName = context.Pairs?.TryGetValue("UserName");
            var pw = context.Pairs?.TryGetValue("Password");
            var client = new SynologyClient(url);
            await client.LoginAsync(userName, pw, "");
            // The task is created from the link's address, and its result is serialized only after
            // logout.
            var createResult = await client.DownloadStationApi().TaskEndpoint().CreateAsync(new DownloadStationTaskCreateRequest(context.Link.Link,null));
            await client.LogoutAsync();
            return createResult.ToJSONString(true, true);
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
            // Each run of the test shows the indicator, and the finally block stops it on every
            // path, including exceptions.
            context.NativeHandlers["TestSynologyConnection"] = async (e) =>
            {
                e.Indicator?.Start();
                try
                {
                    var id = e?.RuntimeSettings?.TryGetValue("ID");
                    var host = e?.RuntimeSettings?.TryGetValue("Host");
                    var port = e?.RuntimeSettings?.TryGetValue("Port");
                    if (port.IsEmptyItems())
                        port = "5000";

                    var userName = e?.RuntimeSettings?.TryGetValue("UserName");
                    var password = e?.RuntimeSettings?.TryGetValue("Password");
                    var useHttps = e?.RuntimeSettings?.TryGetValue("UseHttps");
                    if (useHttps.IsEmptyItems())
                        useHttps = "False";
                    string protocol = "http";
                    // A UseHttps value that does not parse as a bool keeps http.
                    if (bool.TryParse(useHttps, out var boolValue) && boolValue)
                        protocol = "https";
                    if (host.IsNotEmptyItems())
                    {
                        var url = $"{protocol}://{host}:{port}";
                        var client = new SynologyClient(url);
                        await client.InfoApi().QueryAsync();
                        await client.LoginAsync(userName, password, "");
                        var sb = new StringBuilder();
                        var shareResult = await client.FileStationApi().ListEndpoint().ListSharesAsync();
                        foreach (var share in shareResult.Shares)
                        {
                            sb.AppendLine($"- Share: {share.Name}");
                        }
                        await client.LogoutAsync();
                        // Settings are written only when at least one share is listed; an empty
                        // host or share list falls through to the "1:" failure alert.
                        if (shareResult.Shares.IsNotEmptyItems()) //If success
                        {
                            //write configuration.
                            e.RuntimeSettings["RuntimeType"] = "SYNOLOGY";
                            e.RuntimeSettings["URL"] = url;
                            // An existing ID is kept, so testing the connection again does not
                            // change it.
                            if (id.IsEmptyItems())
                            {
                                e.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                            }
                            context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Success", context) + Environment.NewLine);
                            return null;
                        }
                    }
                    context.AlertCallback($"1: {IRuntimeConfigHandlerExtension.Translate("Failed", context)}");
                }
                catch (Exception ex)
                {
                    // Exceptions are reported by their message alone, and the handler still
                    // returns null.
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    e.Indicator?.Stop();
                }
                return null;
            };
        }
    }
}
