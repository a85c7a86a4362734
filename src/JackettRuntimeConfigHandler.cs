/*
 * Registers a Jackett runtime type whose only behaviour is the "TestJackettConnection" native
 * handler; the folder, download and stream members all return null. The handler builds an indexer
 * results API URL from the Host, Port, APIKey and UseHttps settings, fetches it, and treats any
 * non-empty response as success. On success it stores the runtime type, the composed URL and, if
 * missing, a new ID in the caller's settings, and it reports the outcome through AlertCallback.
 */
using Renci.SshNet;
using SMBLibrary.Client;
using System;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    using dalnefen.ScorpioPlayer.Core;
    using System.Net.Http;

    public class JackettRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "JACKETT";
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
            context.NativeHandlers["TestJackettConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var host = c?.RuntimeSettings?.TryGetValue("Host");
                    var port = c?.RuntimeSettings?.TryGetValue("Port");
                    // An empty or missing Port falls back to 9117.
                    if (port.IsEmptyItems())
                    {
                        port = "9117";
                    }
                    var apikey = c?.RuntimeSettings?.TryGetValue("APIKey");
                    var https = c?.RuntimeSettings?.TryGetValue("UseHttps");
                    // UseHttps defaults to "False"; only a value that bool.TryParse reads as true
                    // (for example "true" or "True") selects https, and anything unparsable, such
                    // as "yes", leaves http.
                    if (https.IsEmptyItems())
                    {
                        https = "False";
                    }
                    var scheme = "http";
                    if (bool.TryParse(https, out var result) && result)
                    {
                        scheme = "https";
                    }
                    // Without a Host the handler returns silently, with no alert.
                    if (host.IsNotEmptyItems())
                    {
                        string url = $"{scheme}://{host}:{port}/api/v2.0/indexers/all/results?apikey={apikey}";
                        // Success needs only a non-empty response body; its content is not
                        // inspected.
                        if ((await url.GetUrlStringAsync()).IsNotEmptyItems())
                        {
                            c.RuntimeSettings["RuntimeType"] = "JACKETT";
                            // The full composed URL, key included, overwrites any earlier URL
                            // value.
                            c.RuntimeSettings["URL"] = url;
                            if (id.IsEmptyItems())
                            {
                                c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                            }
                            context.AlertCallback($"{"Success".Translate(context)}{Environment.NewLine}");
                            return default;
                        }
                        // The failure alert carries a "1: " prefix and, unlike the success alert,
                        // no trailing newline.
                        context.AlertCallback($"1: {"Failed".Translate(context)}");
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
    }
}
