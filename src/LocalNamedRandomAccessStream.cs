/*
 * Wraps a local FileInfo as a playable named stream. Its name and type come from the file's name
 * and extension, and reading opens the file. Deletion accepts other wrappers of the same kind.
 * Folder creation and deletion of playlist folders report false and do nothing.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.IO;
using System.Threading.Tasks;
namespace dalnefen.Toolkit14
{
	public class LocalNamedRandomAccessStream : INamedRandomAccessStream, IWritableItems
	{
		private readonly FileInfo file;
		public LocalNamedRandomAccessStream(FileInfo file)
		{
			this.file = file;
		}

		public string Name => file.Name;

		public string FileType => file.Extension;

		public string DisplayName => file.Name;

		public string ContentType => file.Extension;

		/// <summary>
		/// Length comes from the FileInfo, and assigning Size always throws NotSupportedException.
		/// </summary>
		public ulong? Size { get => (ulong)file.Length; set => throw new NotSupportedException(); }

		public object Source => file.FullName;

		public bool IsAvailable => true;

		public ContentSource ContentSource => ContentSource.UserNative;

		public async Task<bool> CreateFolderAsync(string name)
		{
			return false;
		}

		public async Task<bool> DeleteItemsAsync(IPlayListFolder[] names)
		{
			return false;
		}

		/// <summary>
		/// Deletes the file of each wrapper item passed. Returns false if the array is empty or any
		/// delete failed; the loop still goes on after a failure.
		/// </summary>
		public async Task<bool> DeleteItemsAsync(object[] names)
		{
			if (names.IsNotEmptyItems())
			{
				Exception exc = null;
				foreach (var item in names)
				{
					try
					{
						// Items of any other type are skipped without error and still count toward
						// success.
						if (item is LocalNamedRandomAccessStream other)
						{
							var path = other.file.FullName;
							if (File.Exists(path))
							{
								File.Delete(path);
							}
						}
					}
					catch (Exception ex)
					{
						// Only the last exception is kept, and it is used only to mark the result
						// as failed.
						exc = ex;
					}
				}
				if (exc == null)
				{
					return true;
				}
			}
			return false;
		}

		public object Parent { get; set; }

		public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
		{
			// The opened FileStream goes to the caller inside the wrapper, and nothing here
			// disposes it.
			var stream = File.OpenRead(file.FullName);
			return new IRandomAccessStreamOrNetStream() { Stream = stream };
		}
	}
}
