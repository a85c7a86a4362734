/*
 * Adapts a SharpCifs SmbFile to the player's ISmbFile interface, passing name, type and hidden
 * checks through, and wrapping child entries and playback streams around the same SMB entries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;
using SharpCifs.Smb;

namespace dalnefen.Toolkit14
{
	public class MyISmbFile : ISmbFile
	{
		private readonly SmbFile _smb;
		public MyISmbFile(SmbFile smb)
		{
			_smb = smb;
		}
		public string Path => _smb.GetPath();

		public IMediaFileItem CreateNamedStream()
		{
			return new SMBNamedStream(_smb);
		}

		public String GetName()
		{
			return _smb.GetName();
		}
		public Boolean IsDirectory()
		{
			return _smb.IsDirectory();
		}
		public Boolean IsFile()
		{
			return _smb.IsFile();
		}
		public Boolean IsHidden()
		{
			return _smb.IsHidden();
		}
		public async Task<ISmbFile[]> ListFilesAsync()
		{
			// The listing runs synchronously, and an empty listing gives null rather than an empty
			// array.
			var files = _smb.ListFiles();
			if (files.IsNotEmptyItems())
			{
				return files.Select(c => new MyISmbFile(c)).ToArray();
			}

			return null;
		}
	}
}
