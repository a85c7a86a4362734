/*
 * Deletes untyped items and creates folders asynchronously, each call returning a success flag.
 */
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public interface IWritableItems
    {
        Task<bool> DeleteItemsAsync(object[] names);
        Task<bool> CreateFolderAsync(string name);
    }
}
