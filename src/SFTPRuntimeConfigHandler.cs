/*
 * Registers an SFTP source for the player. CreateRootFolder reads host, user, password, path and
 * port from the context's pairs, opens an SftpClient with password authentication and hands the
 * live connection to an SFTPPlayListFolder rooted at the configured path. InitNativeHandler adds a
 * "TestSFTPConnection" handler that reads the same keys from runtime settings and tries a
 * throwaway connection. On success it stamps the settings with the runtime type and an ID, then
 * reports through the alert callback. Both paths parse the port the same way, so a change to the
 * accepted range belongs in both.
 */
using dalnefen.ScorpioPlayer.Core;
using Renci.SshNet;
using Renci.SshNet.Common;
using System;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SFTPRuntimeConfigHandler : IRuntimeConfigHandler
    {
        /// <summary>
        /// Key under which this handler is selected; the test handler also writes it into the
        /// settings under the name "RuntimeType".
        /// </summary>
        public string RuntimeType => "SFTP";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // When Pairs is null each lookup yields null instead of throwing, so all five values
            // can be null here.
            var host = context.Pairs?.TryGetValue("HostName");
            var username = context.Pairs?.TryGetValue("UserName");
            var password = context.Pairs?.TryGetValue("Password");
            var remotePath = context.Pairs?.TryGetValue("Path");
            var strPort = context.Pairs?.TryGetValue("ServerPort");
            // Example: "2222" gives 2222, while "0", "70000", "" or null leave 22.
            var port = 22;
            // Ports outside 1 to 65535, and text that does not parse, fall back to 22.
            if (int.TryParse(strPort, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
            {
                port = parsedPort;
            }
            // The client is connected here and not disposed, unlike in the test handler: the
            // folder receives it and keeps the session for later browsing.
            var sftp = new SftpClient(new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password)));
            sftp.Connect();

            // An empty or missing path makes the root "/"; otherwise the configured text is used
            // as given.
            return new SFTPPlayListFolder(null, sftp)
            {
                RootPath = remotePath.IsEmptyItems() ? "/" : remotePath,
            };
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
            // The handler is stored by name, so registering again replaces the earlier delegate.
            // The indicator is started first and stopped in the finally block, so it stops even
            // when an exception escapes.
            context.NativeHandlers["TestSFTPConnection"] = async c =>
            {
                try
                {
                    if (c?.Indicator != null)
                    {
                        c.Indicator.Start();
                    }
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var host = c?.RuntimeSettings?.TryGetValue("HostName");
                    var strPort = c?.RuntimeSettings?.TryGetValue("ServerPort");
                    // Only an empty port is defaulted here; text that is present but invalid is
                    // caught by the range check below and also ends up as 22.
                    if (strPort.IsEmptyItems())
                    {
                        strPort = "22";
                    }
                    var username = c?.RuntimeSettings?.TryGetValue("UserName");
                    var password = c?.RuntimeSettings?.TryGetValue("Password");
                    var remotePath = c?.RuntimeSettings?.TryGetValue("Path");
                    // Without a host nothing is attempted and no alert is raised; the handler only
                    // starts and stops the indicator.
                    if (host.IsNotEmptyItems())
                    {
                        try
                        {
                            try
                            {
                                var port = 22;
                                if (int.TryParse(strPort, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                                {
                                    port = parsedPort;
                                }
                                // The using declaration disposes the client when this block is
                                // left, on success or failure, so a test never leaves a session
                                // open.
                                using var sftp = new SftpClient(new ConnectionInfo(host, port, username, new PasswordAuthenticationMethod(username, password)));
                                sftp.Connect();

                                // Settings change only after Connect returns, so a failed test
                                // leaves them as they were. An existing ID is kept; an empty one
                                // gets a fresh GUID.
                                c.RuntimeSettings[nameof(RuntimeType)] = RuntimeType;

                                if (id.IsEmptyItems())
                                {
                                    c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                }
                                context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Success", context) + Environment.NewLine);
                                return null;
                            }
                            catch (Exception ex)
                            {
                                // Any exception from building or connecting the client is reported
                                // as the translated "Fail" text followed by the exception message.
                                context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Fail", context) + " " + ex.Message);
                                return null;
                            }

                            context.AlertCallback("1: " + IRuntimeConfigHandlerExtension.Translate("Success", context));
                        }
                        catch (Exception ex)
                        {
                            context.AlertCallback("1: " + IRuntimeConfigHandlerExtension.Translate("Fail", context) + " " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    c?.Indicator?.Stop();
                }

                // Every return in this handler yields null; the outcome reaches the user only
                // through AlertCallback.
                return null;
            };
        }
    }
}
