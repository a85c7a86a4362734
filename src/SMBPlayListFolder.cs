/*
 * Wraps a SharpCifs SmbFile directory as a playlist folder. The constructor accepts only
 * directories and derives Name from the SMB name. Both listing methods enumerate the directory's
 * children asynchronously, turning visible files into SMBNamedStream objects and visible
 * directories into child folders. Entries whose wrapper throws are dropped, and an empty result is
 * returned as null.
 */
using SharpCifs.Smb;
using dalnefen.ScorpioPlayer.Core;
using dalnefen.Toolkit;
using dalnefen.Toolkit14;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace dalnefen.Toolkit14
{
    public class SMBPlayListFolder : IPlayListFolder
    {
        private SharpCifs.Smb.SmbFile _smbFile;
        public SMBPlayListFolder(SharpCifs.Smb.SmbFile smbFile)
        {
            // Rejecting non-directories here lets GetPlaylistSubFoldersAsync catch the exception
            // and skip such entries.
            if (!(smbFile.IsDirectory()))
            {
                throw new InvalidCastException(nameof(smbFile));
            }

            _smbFile = smbFile;

            string smbName = _smbFile.GetName();
            // Directory names carry a trailing slash, so "Music/" becomes "Music".
            if (smbName.IsNotNull() && smbName.EndsWith("/"))
            {
                smbName = smbName.Substring(0, smbName.Length - 1);
            }

            this.Name = smbName;
        }

        /// <summary>
        /// Returns true only when listing the URL does not throw. Any failure reaches the caller as
        /// an exception, never as false.
        /// </summary>
        public static bool Test(string url)
        {
            new SmbFile(url).ListFiles();

            return true;
        }

        public ContentSource ContentSource => ContentSource.SMB;

        public object Source => _smbFile;

        public string Name { get; private set; }
        public bool CacheImageAllLoadCompleted { get; set; }
        public async Task<INamedRandomAccessStream> GetFileAsync(string name)
        {
            return await Task.FromResult((INamedRandomAccessStream)null);
        }

        public async Task<IReadOnlyList<INamedRandomAccessStream>> GetFilesAsync()
        {
            // Hidden entries and non-files are filtered out before wrapping. A wrapper that throws
            // becomes null and is removed by the second Where.
            var smbs = (await _smbFile.ListFilesAsync()).Where(c => c.IsFile() && !c.IsHidden()).Select(c =>
              {
                  try
                  {
                      return new SMBNamedStream(c);
                  }
                  catch (Exception)
                  {
                  }

                  return null;
              }).Where(c => c != null).ToList();

            if (smbs.IsNotEmptyItems())
            {
                return smbs;
            }

            return null;
        }

        public async Task<IReadOnlyList<IPlayListFolder>> GetPlaylistSubFoldersAsync()
        {
            var subFolders = (await _smbFile.ListFilesAsync()).Where(c => c.IsDirectory() && !c.IsHidden()).Select(c =>
            {
                // Names starting with $, . or @ are skipped in addition to entries flagged hidden.
                if (c.GetName().StartsWith("$") || c.GetName().StartsWith(".") || c.GetName().StartsWith("@"))
                {
                    return null;
                }
                try
                {
                    return new SMBPlayListFolder(c);
                }
                catch (Exception)
                {
                }

                return null;
            }).Where(c => c != null).ToList();

            if (subFolders.IsNotEmptyItems())
            {
                return subFolders;
            }

            return null;
        }
    }
}
