/*
 * Defines an ErrorCode-based contract for backup storage. IBackupDataRead covers opening, reading,
 * closing, attributes and listings, and IBackupDataWrite adds writing plus folder and file
 * changes. Optional members have default bodies that report NOT_SUPPORTED. The transaction calls
 * instead default to SUCCESS, so callers can wrap writes in them unconditionally.
 */
namespace PELRILOR.Managed.Interfaces;

public interface IBackupDataRead : IDisposable
{
    /// <summary>
    /// fh is passed by ref so the implementation can hand the new file handle back through it.
    /// </summary>
    ErrorCode OpenFile(string path, FileAccessMode mode, ref uint fh);
    /// <summary>
    /// size is passed by ref, so the implementation can report a different byte count back to the
    /// caller.
    /// </summary>
    ErrorCode ReadFile(Span<byte> buffer, ref uint size, uint fh);
    ErrorCode CloseFile(uint fh);
    ErrorCode GetElementAttributes(string path, ref FAttributes attributes);
    ErrorCode GetListing(string path, FileList fileList);

    ErrorCode SeekFile(uint fh, ulong offset)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    void OnStop()
    {
    }

    /// <summary>
    /// The default zeroes both outputs because out parameters must be assigned before the method
    /// returns.
    /// </summary>
    ErrorCode GetDirectorySpaceInfo(string path, out ulong total, out ulong free)
    {
        total = 0;
        free = 0;
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode NewReadBatch(ref uint bh)
    {
        bh = 0;
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode AddToReadBatch(string path, uint bh)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode FlushReadBatch(uint bh)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode ReleaseReadBatch(uint bh)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    /// <summary>
    /// By default the path is returned unchanged.
    /// </summary>
    string EscapeIllegalSymbols(string path)
    {
        return path;
    }
}


public interface IBackupDataWrite : IBackupDataRead, IDisposable
{
    ErrorCode WriteFile(ReadOnlySpan<byte> buffer, ref uint size, uint fh);
    ErrorCode SetElementAttributes(string path, FAttributes attributes);
    ErrorCode CreateFolder(string path);
    ErrorCode DeleteFolder(string path);
    ErrorCode DeleteFile(string path);

    ErrorCode MoveFile(string from, string to)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    /// <summary>
    /// Unlike the other optional members, the transaction calls succeed by default as no-ops.
    /// </summary>
    ErrorCode BeginTransaction()
    {
        return ErrorCode.SUCCESS;
    }

    ErrorCode CommitTransaction()
    {
        return ErrorCode.SUCCESS;
    }

    ErrorCode NewWriteBatch(ref uint bh)
    {
        bh = 0;
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode AddToWriteBatch(string path, uint bh)
    {
        return ErrorCode.NOT_SUPPORTED;
    }

    ErrorCode ReleaseWriteBatch(uint bh)
    {
        return ErrorCode.NOT_SUPPORTED;
    }
}
