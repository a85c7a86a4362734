/*
 * Helpers over the SMBLibrary SMB2 client that classify directory entries, open a logged-in client
 * from a settings dictionary, and list one share folder. CreateClient must succeed before GetFiles
 * is called. GetFiles tree-connects to the share, opens the path as a directory and reads its
 * entries, then returns them with the file store still connected, so the caller can open files
 * from that listing.
 */
using SMBLibrary.Client;
using System.IO;
using System.Collections.Generic;
using System.Security;
using System.Linq;

namespace dalnefen.Toolkit14
{
    public static class SMB2ClientPortable
    {
        /// <summary>
        /// True when the Directory attribute bit is set; IsFile below is its exact complement.
        /// </summary>
        public static bool IsFolder(this SMBLibrary.FileDirectoryInformation info)
        {
            return info.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory);
        }
        public static bool IsFile(this SMBLibrary.FileDirectoryInformation info)
        {
            // Every non-directory entry counts as a file, whether or not its Archive attribute is set.
            return !info.FileAttributes.HasFlag(SMBLibrary.FileAttributes.Directory);
        }

        /// <summary>
        /// Reads connection settings from the dictionary and returns a logged-in client, or throws
        /// when connecting or login fails.
        /// </summary>
        public static SMBLibrary.Client.SMB2Client CreateClient(Dictionary<string, string> pairs)
        {
            // Only the domain gets a fallback, an empty string at login; server, user name and
            // password are passed on as read.
            string server = pairs?.TryGetValue("HostName");
            string username = pairs?.TryGetValue("UserName");
            string password = pairs?.TryGetValue("Password");
            string domain = pairs?.TryGetValue("DomainName");

            var client = new SMB2Client();
            // Direct TCP transport is SMB over TCP without NetBIOS session framing.
            bool isConnected = client.Connect(server, SMBLibrary.SMBTransportType.DirectTCPTransport);
            if (isConnected)
            {
                if (client.Login(domain ?? string.Empty, username, password) == SMBLibrary.NTStatus.STATUS_SUCCESS)
                {
                    return client;
                }
                // A client that connected but failed to authenticate is disconnected before the
                // throw, so only a logged-in client leaves this method.
                client.Disconnect();
            }

            throw new IOException("SMB2 connection or login failed");
        }

        public static (SMBLibrary.FileDirectoryInformation[], SMBLibrary.Client.ISMBFileStore) GetFiles(SMBLibrary.Client.SMB2Client Client, string shared, string path)
        {
            var c = Client.TreeConnect(shared, out var _);
            object handle = null;
            SMBLibrary.FileStatus fileStatus;
            // Opens the path read-only as a directory with synchronous I/O and shared read access;
            // a null store or any status other than success skips the listing.
            if (c != null && c.CreateFile(out handle, out fileStatus, path, (SMBLibrary.AccessMask)SMBLibrary.DirectoryAccessMask.FILE_LIST_DIRECTORY
                | SMBLibrary.AccessMask.SYNCHRONIZE, SMBLibrary.FileAttributes.Directory, SMBLibrary.ShareAccess.Read,
                SMBLibrary.CreateDisposition.FILE_OPEN, SMBLibrary.CreateOptions.FILE_DIRECTORY_FILE
                | SMBLibrary.CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null) == SMBLibrary.NTStatus.STATUS_SUCCESS)
            {

                // The wildcard requests every entry; the directory handle is closed right away
                // because only the listing is needed.
                c.QueryDirectory(out var fileList, handle, "*", SMBLibrary.FileInformationClass.FileDirectoryInformation);
                c.CloseFile(handle);
                // The returned store stays connected for later reads; an empty or failed listing
                // disconnects it below.
                if (fileList.IsNotEmptyItems())
                {
                    // Drops the current-directory and parent-directory entries so callers see only
                    // real children; the store returned with them is this tree connection.
                    var fileList2 = fileList.OfType<SMBLibrary.FileDirectoryInformation>().Where(c => c.FileName != ".").Where(c => c.FileName != "..").ToArray();
                    return (fileList2, c);
                }
            }

            c?.Disconnect();
            return (null, null);
        }
    }
}
