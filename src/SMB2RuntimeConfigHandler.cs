/*
 * Registers an SMB2 source. CreateRootFolder wraps the context's pairs in an SMB2PlayListFolder
 * without connecting. InitDelegateMediaCategorizer maps "SMB2" to a factory for
 * SMB2FolderFileAccesssor, so browsing connects lazily. InitNativeHandler adds
 * "TestSMB2Connection", which connects, logs in and lists shares to prove the settings before
 * writing the runtime type and an ID back into them.
 */
using dalnefen.ScorpioPlayer.Core;
using SMBLibrary;
using SMBLibrary.Client;
using SMBLibrary.SMB1;
using System;
using System.Runtime;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class SMB2RuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "SMB2";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // No connection is made here; connecting is left to whatever uses the pairs later.
            return new SMB2PlayListFolder(context.Pairs);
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
            // Keyed by the same string as RuntimeType, replacing any earlier factory under that
            // key; each call builds a new accessor that connects on its first listing.
            DelegateMediaCategorizer.IFolderFileAccesssors["SMB2"] = async c =>
            {
                return new SMB2FolderFileAccesssor(c);
            };
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            context.NativeHandlers["TestSMB2Connection"] = async c =>
            {
                try
                {
                    if (c?.Indicator != null)
                    {
                        c.Indicator.Start();
                    }
                    var id = c?.RuntimeSettings?.TryGetValue("ID");
                    var host = c?.RuntimeSettings?.TryGetValue("HostName");
                    var username = c?.RuntimeSettings?.TryGetValue("UserName");
                    var password = c?.RuntimeSettings?.TryGetValue("Password");
                    var remotePath = c?.RuntimeSettings?.TryGetValue("Path");

                    if (remotePath.IsNotEmptyItems() && !remotePath.EndsWith("/"))
                    {
                        remotePath += '/';
                    }

                    if (host.IsNotEmptyItems())
                    {
                        var client = new SMB2Client();
                        // Uses direct TCP transport. Connect reports failure through its return
                        // value, which the else branch turns into the translated "Fail" alert.
                        var isConnected = client.Connect(host, SMBTransportType.DirectTCPTransport);

                        if (isConnected)
                        {
                            // An empty domain is passed, so the account is identified by user name
                            // alone.
                            var status = client.Login(string.Empty, username, password);

                            if (status == NTStatus.STATUS_SUCCESS)
                            {
                                // A successful login alone does not count: the settings are
                                // stamped only when at least one share is listed, and a login that
                                // sees no shares ends without any alert.
                                var shares = client.ListShares(out status);
                                if (shares.IsNotEmptyItems())
                                {
                                    c.RuntimeSettings[nameof(RuntimeType)] = RuntimeType;

                                    if (id.IsEmptyItems())
                                    {
                                        c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                    }
                                    context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Success", context) + Environment.NewLine);
                                }
                                client.Logoff();
                            }
                            else
                            {
                                // A failed login reports the NTStatus member name, such as
                                // STATUS_LOGON_FAILURE, used as the Translate key; the ?? ""
                                // covers a status with no enum name.
                                context.AlertCallback(IRuntimeConfigHandlerExtension.Translate(Enum.GetName(typeof(NTStatus), status) ?? "", context) ?? "");
                            }

                            client.Disconnect();
                        }
                        else
                        {
                            context.AlertCallback(IRuntimeConfigHandlerExtension.Translate("Fail", context) ?? "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step is shown as its message, and the finally block
                    // then stops the indicator.
                    context.AlertCallback(ex.Message);
                }
                finally
                {
                    c?.Indicator?.Stop();
                }

                // Every path through this handler returns null; the outcome is carried only by the
                // alerts.
                return null;
            };
        }
    }
}
