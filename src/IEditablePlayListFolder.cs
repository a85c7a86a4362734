/*
 * Asynchronous delete-items and create-folder operations for a folder, each returning a success
 * flag.
 */
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public interface IEditablePlayListFolder
    {
        Task<bool> DeleteItemsAsync(MoviesFinder.FSItem[] names);
        Task<bool> CreateFolderAsync(string name);
    }
}
