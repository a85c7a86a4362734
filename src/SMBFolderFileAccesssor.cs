using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.ScorpioPlayer.Core
{
    /// <summary>
    /// A file or folder of a network share, as the folder accessors walk it.
    /// </summary>
    public interface ISmbFile
    {
        string Path { get; }
        string GetName();
        bool IsDirectory();
        bool IsFile();
        bool IsHidden();
        Task<ISmbFile[]> ListFilesAsync();
        Toolkit14.IMediaFileItem CreateNamedStream();
    }
}

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// The categorizer's accessor over an ISmbFile folder tree: visible files through
    /// CreateNamedStream, visible folders as child accessors.
    /// </summary>
    public class SMBFolderFileAccesssor : IFolderFileAccesssor
    {
        protected readonly ISmbFile _smbFile;
        readonly string _rootPath;

        public SMBFolderFileAccesssor(ISmbFile smbFile, string rootPath)
        {
            _smbFile = smbFile;
            _rootPath = rootPath;
        }

        /// <summary>
        /// The folder's path below the root path ("" for the root).
        /// </summary>
        public string MediaFolderPath => _smbFile.Path?.StartsWith(_rootPath ?? "") == true ? _smbFile.Path.Substring((_rootPath ?? "").Length) : _smbFile.Path;
        public string MediaItemName => _smbFile.GetName()?.TrimEnd('/');
        public bool IsFolder => true;

        protected virtual IFolderFileAccesssor CreateChild(ISmbFile folder)
        {
            return new SMBFolderFileAccesssor(folder, _rootPath);
        }

        async Task<ISmbFile[]> ListVisibleAsync()
        {
            return (await _smbFile.ListFilesAsync())?.Where(c => !c.IsHidden()).ToArray() ?? Array.Empty<ISmbFile>();
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            return (await ListVisibleAsync()).Where(c => c.IsFile()).Select(c => c.CreateNamedStream()).ToArray();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            return (await ListVisibleAsync()).Where(c => c.IsDirectory()).Select(CreateChild).ToArray();
        }
    }
}
