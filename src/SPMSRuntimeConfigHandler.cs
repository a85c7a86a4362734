/*
 * Implements the "SPMS" runtime handler. Each entry point reads ServerHost and ServerPort from
 * key/value settings, falls back to port 3320 when the port is empty, and points a socket-backed
 * folder, accessor or stream at that server. CreatePlaybackStreamAsync also asks the server for
 * its media folders to work out a root path, then joins it with the requested local path. The two
 * Init methods do not connect when called; they register delegates that other code invokes later,
 * keyed by "SPMS" and "TestSPMSConnection".
 */
using dalnefen.Toolkit14;
using dalnefen.ScorpioPlayer.Core;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Sockets;
using System;

namespace dalnefen.Toolkit14
{
    public class SPMSRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "SPMS";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            var pairs = context.Pairs;
            
            // If pairs is null, the null-conditional leaves both host and port null, and the
            // empty-port fallback below still applies.
            var serverUrl = pairs?.TryGetValue("ServerHost");
            var serverPort = pairs?.TryGetValue("ServerPort");

            if (serverPort.IsEmptyItems())
            {
                serverPort = "3320";
            }
            var folder = new SPMSPlayListFolder
            {
                IsRoot = true,
            };
            // int.Parse throws a FormatException for a non-numeric port, so no folder is returned
            // in that case.
            folder.SetStreamSocket(serverUrl, int.Parse(serverPort));
            return folder;
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            var serverUrl = MediaCategorizedHelper.GetStringValueByKey(context.Pairs, "ServerHost");
            var serverPort = MediaCategorizedHelper.GetStringValueByKey(context.Pairs, "ServerPort");

            if (serverPort.IsEmptyItems())
            {
                serverPort = "3320";
            }

            SPMSFolderFileAccesssor accessor = new SPMSFolderFileAccesssor();
            accessor.SetStreamSocket(serverUrl, int.Parse(serverPort));

            string rootPath = string.Empty;
            if (rootPath.IsEmptyItems())
            {
                // This is a network call on a fresh accessor; only the first returned folder is
                // used to derive the root.
                var subs = await accessor.GetMediaFolderItemsAsync();
                if (subs != null)
                {
                    if (subs.Count > 0)
                    {
                        var first = subs[0];
                        // The root is the first folder's path with its own, last, name removed. For
                        // example, "/Music/Music" named "Music" gives "/Music/".
                        var at = first.MediaFolderPath.LastIndexOf(first.MediaItemName);
                        rootPath = at < 0 ? first.MediaFolderPath : first.MediaFolderPath.Remove(at);
                    }
                }
            }
            if (rootPath.IsEmptyItems())
            {
                var files = await accessor.GetMediaFileItemsAsync();
                if (files != null)
                {
                    if (files.Count > 0)
                    {
                        _ = files[0];
                    }
                }
            }
            
            // Name is the last segment of the parsed request URI, and FullName is the cleaned root
            // path, a "/" separator, then the cleaned local path.
            var file = new ScorpioServerFile
            {
                Name = context.Parsed.Segments.LastOrDefault(),
                FullName = $"{rootPath?.CleanPath()}{"/"}{context.Parsed.LocalPath?.CleanPath()}"
            };
            // The "as" cast gives null instead of throwing when the created stream does not
            // implement INamedRandomAccessStream.
            return SPMSFolderFileAccesssor.FuncNamedStream(file, serverUrl, int.Parse(serverPort)) as INamedRandomAccessStream;
        }

        public void InitDelegateMediaCategorizer()
        {
            // Assigning by key replaces any factory already stored under "SPMS". Each invocation
            // builds a new accessor from the dictionary it is given.
            DelegateMediaCategorizer.IFolderFileAccesssors["SPMS"] = new Func<Dictionary<string, string>, Task<IFolderFileAccesssor>>(async c =>
           {
               var serverUrl = MediaCategorizedHelper.GetStringValueByKey(c, "ServerHost");
               var serverPort = MediaCategorizedHelper.GetStringValueByKey(c, "ServerPort");

               if (serverPort.IsEmptyItems())
               {
                   serverPort = "3320";
               }

               SPMSFolderFileAccesssor accessor = new SPMSFolderFileAccesssor();
               accessor.SetStreamSocket(serverUrl, int.Parse(serverPort));

               return accessor;
           });
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // The handler reports every outcome through context.AlertCallback; every path shown
            // returns null.
            context.NativeHandlers["TestSPMSConnection"] = new Func<SetttingsGroupEventArgs, Task<NativeHandlerInvokeResult>>(async c =>
            {
                try
                {
                    // The finally block stops this indicator on every path, including early
                    // returns and exceptions.
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var serverUrl = c?.RuntimeSettings?.TryGetValue("ServerHost");
                    var serverPort = c?.RuntimeSettings?.TryGetValue("ServerPort");

                    if (serverPort.IsEmptyItems())
                    {
                        serverPort = "3320";
                    }
                    // Parsing happens before the host check, so a bad port is reported by the
                    // outermost catch using only the exception message.
                    int port = int.Parse(serverPort);
                    // With no host, nothing is alerted and the handler returns null.
                    if (serverUrl.IsNotEmptyItems())
                    {
                        try
                        {
                            try
                            {
                                using var client = new TcpClient();
                                // Connect is synchronous and blocks the handler until the
                                // connection succeeds or fails.
                                client.Connect(serverUrl, port);
                                var version = (await ScorpioSocketService.GetScorpioStreamingServerInfoAsync(client, 10))?.Version;
                                // A null server info or Version makes this lifted comparison
                                // false, so an unreachable or unreadable server falls to the Fail
                                // branch.
                                if (version >= 2)
                                {
                                    // A successful test writes back into the settings. It stamps
                                    // the runtime type and creates a GUID only when no ID exists,
                                    // so an existing ID is kept.
                                    c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                                    if (id.IsEmptyItems())
                                    {
                                        c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                    }
                                    context.AlertCallback($"{IRuntimeConfigHandlerExtension.Translate("Success", context)}{Environment.NewLine}{"version"}: v{version}{Environment.NewLine}");
                                    return null;
                                }
                                else
                                {
                                    context.AlertCallback($"{IRuntimeConfigHandlerExtension.Translate("Fail", context)}{Environment.NewLine}{serverUrl}");
                                    return null;
                                }

                            }
                            catch (Exception ex)
                            {
                                // Connection and query failures are reported here with the
                                // exception message, then the handler returns null.
                                context.AlertCallback($"{IRuntimeConfigHandlerExtension.Translate("Fail", context)} {ex.Message}");
                                return null;
                            }

                            context.AlertCallback($"1: {IRuntimeConfigHandlerExtension.Translate("Success", context)}");
                        }
                        catch (Exception ex)
                        {
                            context.AlertCallback($"1: {IRuntimeConfigHandlerExtension.Translate("Fail", context)} {ex.Message}");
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
            });
        }
    }
}
