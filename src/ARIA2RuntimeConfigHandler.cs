/*
 * Links the player to an aria2 download service through AriaManager. The TestAria2Connection
 * native handler builds an endpoint URL from the runtime settings and probes it with
 * GetGlobalOptionAsync. On success it stores the URL and secret as KeyUrl JSON under "Config",
 * together with the runtime type and an ID. DownloadAsync later parses that same JSON shape from
 * its pairs to build an AriaManager and queue the link, so it relies on a Config entry written
 * beforehand. This runtime offers no root folder and no playback stream.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.ScorpioPlayer.Core.Aria2;
using dalnefen.Toolkit;
using static System.SystemExtension;
using static dalnefen.ScorpioPlayer.Core.SystemExtension;
using static dalnefen.Toolkit14.SystemExtension;
using static dalnefen.Toolkit14.IRuntimeConfigHandlerExtension;

namespace dalnefen.Toolkit14
{
    public class ARIA2RuntimeConfigHandler : IRuntimeConfigHandler
    {

        public string RuntimeType { get { return "ARIA2"; } }

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // No playlist folder exists for this runtime, so callers always get null.
            return null;
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            // Links flagged KeepInstantOnly are not sent to aria2, and null signals that nothing
            // was queued.
            if (context?.Link?.KeepInstantOnly ?? false) { return null; }
            // Reads the KeyUrl JSON in the shape the connection test saves under "Config".
            var config = context.Pairs?.TryGetValue("Config").FromJSONObject<KeyUrl>();
            var url = config.Url;
            var key = config.Key;
            var aria2 = new AriaManager(url, key);
            var gid = await aria2.AddUriAsync(context.Link.Link);
            // A non-empty result is returned as a JSON object with a single gid property. An empty
            // result yields null.
            if (gid.IsNotEmptyItems()) { return new { gid }.ToJSONString(true, true); }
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

            context.NativeHandlers["TestAria2Connection"] = async (c) => {
                try
                {
                    c.Indicator?.Start();
                    var id = c.RuntimeSettings?.TryGetValue("ID");
                    var host = c.RuntimeSettings?.TryGetValue("Host");
                    var port = c.RuntimeSettings?.TryGetValue("Port");
                    // An empty port falls back to 6800, the same default used when parsing fails
                    // below.
                    if (port.IsEmptyItems()) { port = "6800"; }
                    var secretToken = c.RuntimeSettings?.TryGetValue("SecretToken");
                    var path = c.RuntimeSettings?.TryGetValue("Path");
                    if (path.IsEmptyItems()) { path = "jsonrpc"; }
                    // Trimming slashes leaves exactly one separator between the port and the path,
                    // so "/jsonrpc/" becomes "jsonrpc".
                    path = path.Trim('/');
                    var usehttps = c.RuntimeSettings?.TryGetValue("UseHttps");
                    if (usehttps.IsEmptyItems()) { usehttps = "False"; }
                    string protocol = "http";
                    // bool.TryParse ignores case, so "true" or "TRUE" selects https. An unparsable
                    // value leaves http.
                    if (bool.TryParse(usehttps, out bool bvalue) && bvalue) { protocol = "https"; }
                    // Without a host nothing is probed, and the failure alert is shown.
                    if (host.IsNotEmptyItems())
                    {
                        var parsedPort = 6800;
                        // Only a port from 1 to 65535 is taken; anything else falls back to 6800.
                        if (int.TryParse(port, out var i) && i > 0 && i <= 65535) { parsedPort = i; }
                        var baseurl = $"{protocol}://{host}:{parsedPort}/{path}";
                        var key = (secretToken ?? "");
                        var aria2 = new AriaManager(baseurl, key);
                        // A non-null options reply is taken as proof that the endpoint answers.
                        // Settings are saved only after it.
                        var root = await aria2.GetGlobalOptionAsync();
                        if (root != null)
                        {
                            c.RuntimeSettings["RuntimeType"] = RuntimeType;
                            c.RuntimeSettings["Config"] = new KeyUrl() { Key = key, Url = baseurl }.ToJSONString();
                            // An existing ID is kept. A new GUID is assigned only when none was
                            // set.
                            if (id.IsEmptyItems()) { c.RuntimeSettings["ID"] = Guid.NewGuid().ToString(); }
                            context.AlertCallback(Translate("Success", context) + Environment.NewLine);
                            return null;
                        }
                    }
                    // Reached when the host is empty or the probe returned null. Exceptions are
                    // reported by their message instead.
                    context.AlertCallback("1: " + Translate("Failed", context));
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    // Runs on every exit, including the early success return, so the indicator
                    // never stays running.
                    c.Indicator?.Stop();
                }
                return null;
            };
        }

    }
}
