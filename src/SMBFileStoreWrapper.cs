/*
 * Thin adapter that forwards the maximum read size, file closing and reads to an SMBLibrary file
 * store, so callers depend only on ISMBFileStoreWrapper.
 */
using SMBLibrary;
using SMBLibrary.Client;

namespace dalnefen.Toolkit14;

public class SMBFileStoreWrapper : ISMBFileStoreWrapper
{

    private readonly ISMBFileStore fileStore;

    public SMBFileStoreWrapper(ISMBFileStore fileStore)
    {
        this.fileStore = fileStore;
    }

    public uint MaxReadSize => fileStore.MaxReadSize;

    public void CloseFile(object handle)
    {
        fileStore.CloseFile(handle);
    }

    public NTStatusWrapper ReadFile(out byte[] data, object handle, long offset, int maxCount)
    {
        return fileStore.ReadFile(out data, handle, offset, maxCount);
    }
}
