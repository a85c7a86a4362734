using SharpCifs.Smb;
using System;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using System.IO;

namespace dalnefen.Toolkit14
{
    public class SMBCIFSRuntimeConfigHandler : IRuntimeConfigHandler
    {
        public string RuntimeType => "SMBCIFS";

        public IPlayListFolder CreateRootFolder(PlayListFolderRuntimeConfigHandlerContext context)
        {
            // Pairs may be null, in which case SmbFile is given a null URL; otherwise the folder
            // wraps the saved FullUrl, which already carries any escaped credentials.
            return new SMBPlayListFolder(new SmbFile(context.Pairs?.TryGetValue("FullUrl")));
        }

        public async Task<string> DownloadAsync(DownloadRuntimeConfigHandlerContext context)
        {
            return null;
        }

        public async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(CreateStreamRuntimeConfigHandlerContext context)
        {
            if (context.Pairs.GetStringValueByKey("FullUrl") is string fullUrl)
            {
                return new SMBNamedStream(new SmbFile($"{fullUrl?.Trim('/')}/{context.Parsed.LocalPath?.Trim('/')}"));
            }

            return null;
        }

        public void InitDelegateMediaCategorizer()
        {
            // Keyed by RuntimeType, so calling this again replaces the earlier factory; the
            // factory yields null when the settings lack FullUrl, otherwise an accessor over the
            // share root and its path as reported by SmbFile.
            DelegateMediaCategorizer.IFolderFileAccesssors[RuntimeType] = async (c) =>
            {
                if (c.GetStringValueByKey("FullUrl") is string fullUrl)
                {
                    var root = new SmbFile(fullUrl);
                    return new SMBFolderFileAccesssor(new MyISmbFile(root), root.GetPath());
                }
                return null;
            };
        }

        public void InitNativeHandler(NativeHandlerRuntimeConfigHandlerContext context)
        {
            // Every outcome is reported through context.AlertCallback and the handler's result is
            // null on every path; the indicator started first is stopped in the finally block.
            context.NativeHandlers["TestSMBConnection"] = async (c) =>
            {
                try
                {
                    c.Indicator?.Start();
                    var id = c?.RuntimeSettings?.TryGetValue("ID");//播放列表id
                    var hostName = c?.RuntimeSettings?.TryGetValue("HostName");
                    var portString = c?.RuntimeSettings?.TryGetValue("ServerPort");
                    var localPortString = c?.RuntimeSettings?.TryGetValue("LocalPort");
                    if (localPortString.IsEmptyItems())
                    {
                        localPortString = "8137";
                    }
                    // Accepted local ports are 1 to 65535; anything unparsable or out of range
                    // falls back to 8137, so the client local port is always set before the share
                    // is tested.
                    if (int.TryParse(localPortString, out var parsedLocalPort) && parsedLocalPort <= 65535 && parsedLocalPort > 0)
                    {
                        SharpCifs.Config.SetProperty("jcifs.smb.client.lport", $"{parsedLocalPort}");
                    }
                    else
                    {
                        SharpCifs.Config.SetProperty("jcifs.smb.client.lport", "8137");
                    }
                    var username = c?.RuntimeSettings?.TryGetValue("UserName");
                    var password = c?.RuntimeSettings?.TryGetValue("Password");
                    var path = c?.RuntimeSettings?.TryGetValue("Path");
                    // A non-empty path gets a trailing slash, e.g. "music" becomes "music/", so
                    // the URL built below ends in a slash like an SMB directory URL.
                    if (path.IsNotEmptyItems() && !path.EndsWith("/"))
                    {
                        path = $"{path}/";
                    }
                    // With an empty HostName nothing is tested and no alert is raised.
                    if (hostName.IsNotEmptyItems())
                    {
                        try
                        {
                            try
                            {
                                var url = $"smb://{hostName}/{path}";
                                if (username.IsNotEmptyItems())
                                {
                                    // Credentials are embedded, escaped, in the URL only when a user
                                    // name is given, so the stored FullUrl carries them for later folder
                                    // and stream access; an empty password still yields
                                    // "user:@host".
                                    url = $"smb://{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(password ?? "")}@{hostName}/{path}";
                                }
                                // Settings are written only after a successful test, so a failed
                                // test leaves any earlier FullUrl in place.
                                if (SMBPlayListFolder.Test(url))
                                {
                                    c.RuntimeSettings["RuntimeType"] = this.RuntimeType;
                                    c.RuntimeSettings["FullUrl"] = url;
                                    // An existing ID is kept so a retested playlist keeps its
                                    // identity; only a new one gets a fresh GUID.
                                    if (id.IsEmptyItems())
                                    {
                                        c.RuntimeSettings["ID"] = Guid.NewGuid().ToString();
                                    }

                                    context.AlertCallback($"{this.Translate("Success", context)}{Environment.NewLine}");

                                    return null;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from building the URL or from the test are reported
                                // with the Fail text and message, and end the handler.
                                context.AlertCallback($"{this.Translate("Fail", context)} {ex.Message}");
                                return null;
                            }
                            // Reached when the test returns false without throwing; the alert
                            // carries a "1:" prefix.
                            context.AlertCallback($"1: {this.Translate("Success", context)}");
                        }
                        catch (Exception ex)
                        {
                            context.AlertCallback($"1: {this.Translate("Fail", context)} {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {                    
                    // Exceptions raised outside the URL test, such as while reading settings or
                    // setting the port, are reported with only their message.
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
