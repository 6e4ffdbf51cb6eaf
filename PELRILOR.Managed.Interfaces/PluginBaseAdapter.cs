/*
 * Wraps a PluginBase and exposes its operations as ErrorCode-returning calls for the backup read
 * and write interfaces. Most methods forward to Base inside a try block and return SUCCESS when
 * the call returns. On any exception they clear some out or ref results and return the code chosen
 * by LogExceptionAndReturn. That helper takes the code from a PluginException, or FAILED for any
 * other exception, and decides whether to write to Base.Log. EscapeIllegalSymbols has no catch, so
 * its exceptions reach the caller. Disposing the adapter disposes Base at most once.
 */
using PELRILOR.Managed.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace PELRILOR.Managed.Interfaces
{
    public class PluginBaseAdapter : IDisposable, IBackupDataRead, IBackupDataWrite
    {
        /// <summary>
        /// Set by the first Dispose(bool) call, so Base.Dispose runs at most once however often
        /// Dispose is called.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Every call is forwarded to this object, and its Log receives the failure entries. The
        /// private setter leaves the constructor as the only place it is assigned.
        /// </summary>
        private PluginBase Base { get; set; }

        public PluginBaseAdapter(PluginBase pb) => Base = pb;

        #region Utilities

        // If the exception has the requested error code - callers expects it - so we we don't log it
        // Also we don't log if the exception has no inner exception, because of this the caller only
        // used an inof using a structured exeception mechanisms to deal with errors
        private ErrorCode LogExceptionAndReturn(Exception e, ReadOnlySpan<ErrorCode> toIgnore, string message)
        {
            // Any exception other than a PluginException maps to FAILED and is always logged.
            var res = ErrorCode.FAILED;
            if (e is PluginException pe)
            {
                res = pe.ErrorCode;
                var ignored = false;
                // The whole span is scanned for a match. Every caller here passes default, which
                // is an empty span, so in practice nothing is ignored.
                foreach (var code in toIgnore)
                {
                    if (code == res) ignored = true;
                }
                // Example: a PluginException carrying NotFound with no inner exception returns
                // NotFound without a log entry. The same exception with an inner exception falls
                // through, is logged, and still returns NotFound.
                if (ignored || pe.InnerException == null) return res;
            }

            // Two entries are written: the context message first, then the exception itself.
            Base.Log.Write(LogEvent.FAILURE, message);
            Base.Log.Write(LogEvent.FAILURE, e);
            return res;
        }

        // If the exception has the requested error code - callers expects it - so we we don't log it
        // Also we don't log if the exception has no inner exception, because of this the caller only
        // used an inof using a structured exeception mechanisms to deal with errors
        private ErrorCode LogExceptionAndReturn(Exception e, ReadOnlySpan<ErrorCode> toIgnore, string format, params object[] args)
        {
            // The message is formatted before the log decision, so formatting runs even when
            // nothing is logged.
            return LogExceptionAndReturn(e, toIgnore, string.Format(format, args));
        }

        // If the exception has the requested error code - callers expects it - so we we don't log it
        private void LogException(Exception e, ReadOnlySpan<ErrorCode> toIgnore, string message)
        {
            // The code is discarded, for callers such as OnStop that return nothing. The logging
            // rules are the same.
            _ = LogExceptionAndReturn(e, toIgnore, message);
        }

        // If the exception has the requested error code - callers expects it - so we we don't log it
        private void LogException(Exception e, ReadOnlySpan<ErrorCode> toIgnore, string format, params object[] args)
        {
            _ = LogExceptionAndReturn(e, toIgnore, string.Format(format, args));
        }
        #endregion
        #region Native methods

        public ErrorCode OpenFile(string path, FileAccessMode mode, ref uint fh)
        {
            try
            {
                // On success the handle comes from Base. On failure it is zeroed below, so the
                // caller never keeps an earlier value.
                fh = Base.OpenFile(path, mode);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                fh = 0;
                return LogExceptionAndReturn(e, default, "Cannot open file '{0}'.", path);
            }
        }

        public ErrorCode ReadFile(Span<byte> buffer, ref uint size, uint fh)
        {
            try
            {
                // The incoming size goes to Base as the requested count and is replaced by the
                // count Base returns. If Base throws, size keeps the value passed in.
                size = Base.ReadFile(buffer, size, fh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                // The handle is logged because no path is known here.
                return LogExceptionAndReturn(e, default, "Cannot read file with handle '{0}'.", fh);
            }
        }

        public ErrorCode SeekFile(uint fh, ulong offset)
        {
            try
            {
                Base.SeekFile(fh, offset);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot seek file with handle '{0}'.", fh);
            }
        }

        public ErrorCode CloseFile(uint fh)
        {
            try
            {
                Base.CloseFile(fh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot close file with handle '{0}'.", fh);
            }
        }

        public ErrorCode GetElementAttributes(string path, ref FAttributes attributes)
        {
            try
            {
                // The attributes are overwritten only on success. On failure the caller's value is
                // left untouched.
                attributes = Base.GetElementAttributes(path);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot get attributes of '{0}'.", path);
            }
        }

        public ErrorCode GetListing(string path, FileList fileList)
        {
            try
            {
                // Base writes entries straight into the caller's fileList, and the adapter adds
                // nothing to it.
                Base.GetListing(path, fileList);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot get listing of '{0}'.", path);
            }
        }

        public void OnStop()
        {
            try
            {
                // Exceptions from the stop event are logged and swallowed, because this method has
                // no way to report a code.
                Base.OnStop();
            }
            catch (Exception e)
            {
                LogException(e, default, "Exception raised during stop event");
            }
        }

        /// <summary>
        /// Both out parameters must be assigned on every path. Success fills them from the tuple
        /// Base returns, and failure sets both to zero.
        /// </summary>
        public virtual ErrorCode GetDirectorySpaceInfo(string path, out ulong total, out ulong free)
        {
            try
            {
                (total, free) = Base.GetDirectorySpaceInfo(path);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                (total, free) = (default(ulong), default(ulong));
                return LogExceptionAndReturn(e, default, "Cannot get directory space information of '{0}'.", path);
            }
        }

        public virtual ErrorCode NewReadBatch(ref uint bh)
        {
            try
            {
                // The batch handle comes from Base. On failure it is reset to default, so the
                // caller cannot reuse an earlier handle.
                bh = Base.NewReadBatch();
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                bh = default;
                return LogExceptionAndReturn(e, default, "Cannot create new read batch");
            }
        }

        public virtual ErrorCode AddToReadBatch(string path, uint bh)
        {
            try
            {
                // The batch handle is passed through unchecked, so Base alone decides whether it
                // is valid.
                Base.AddToReadBatch(path, bh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot add '{0}' to the read batch {1}.", path, bh);
            }
        }

        public virtual ErrorCode FlushReadBatch(uint bh)
        {
            try
            {
                // The batch is flushed in Base. A failure is returned as a code and leaves the
                // batch to be released by the caller.
                Base.FlushReadBatch(bh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot flush the read batch {0}.", bh);
            }
        }

        public virtual ErrorCode ReleaseReadBatch(uint bh)
        {
            try
            {
                Base.ReleaseReadBatch(bh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot release the read batch {0}.", bh);
            }
        }

        /// <summary>
        /// Unlike the other forwarding methods, this one has no try block, so an exception from
        /// Base propagates to the caller.
        /// </summary>
        public virtual string EscapeIllegalSymbols(string path)
        {
            return Base.EscapeIllegalSymbols(path);
        }
        #endregion
        #region Native methods

        public ErrorCode WriteFile(ReadOnlySpan<byte> buffer, ref uint size, uint fh)
        {
            try
            {
                // As in ReadFile, size is replaced by the count Base reports as written, and it
                // keeps the requested value if Base throws.
                size = Base.WriteFile(buffer, size, fh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot write file with handle '{0}'.", fh);
            }
        }

        public ErrorCode SetElementAttributes(string path, FAttributes attributes)
        {
            try
            {
                Base.SetElementAttributes(path, attributes);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                // Failures are reported with the path only, not with the attributes that were
                // being set.
                return LogExceptionAndReturn(e, default, "Cannot set file attributes '{0}'.", path);
            }
        }

        public ErrorCode CreateFolder(string path)
        {
            try
            {
                Base.CreateFolder(path);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot create folder '{0}'.", path);
            }
        }

        public ErrorCode DeleteFolder(string path)
        {
            try
            {
                Base.DeleteFolder(path);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot delete folder '{0}'.", path);
            }
        }

        public ErrorCode DeleteFile(string path)
        {
            try
            {
                Base.DeleteFile(path);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot delete file '{0}'.", path);
            }
        }

        public virtual ErrorCode MoveFile(string from, string to)
        {
            try
            {
                // Both paths are logged on failure so a failed move can be traced to its source
                // and target.
                Base.MoveFile(from, to);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot move file '{0}' to '{1}'.", from, to);
            }
        }

        public virtual ErrorCode BeginTransaction()
        {
            try
            {
                // The adapter keeps no transaction state. Begin and commit go straight to Base,
                // and each failure becomes a code.
                Base.BeginTransaction();
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Exception raised during the start of a transaction.");
            }
        }

        public virtual ErrorCode CommitTransaction()
        {
            try
            {
                Base.CommitTransaction();
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Exception raised during the commiting of a transaction.");
            }
        }

        public virtual ErrorCode NewWriteBatch(ref uint bh)
        {
            try
            {
                // The write batch handle follows the same rule as NewReadBatch: it is taken from
                // Base on success and reset to default on failure.
                bh = Base.NewWriteBatch();
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                bh = default;
                return LogExceptionAndReturn(e, default, "Cannot create new write batch");
            }
        }

        public virtual ErrorCode AddToWriteBatch(string path, uint bh)
        {
            try
            {
                // As with read batches, the handle is not checked here.
                Base.AddToWriteBatch(path, bh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot add '{0}' to the write batch {1}.", path, bh);
            }
        }

        public virtual ErrorCode ReleaseWriteBatch(uint bh)
        {
            try
            {
                // The release failure is returned as a code, and the adapter does not retry.
                Base.ReleaseWriteBatch(bh);
                return ErrorCode.SUCCESS;
            }
            catch (Exception e)
            {
                return LogExceptionAndReturn(e, default, "Cannot release the write batch {0}.", bh);
            }
        }

        #endregion
        #region IDisposible
        /// <summary>
        /// The disposing flag is false when called from the finalizer. Base is then skipped because
        /// it may already have been finalized. The flag is set either way.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Base.Dispose();
                }

                disposedValue = true;
            }
        }

        ~PluginBaseAdapter()
        {
            // Base is not touched on this path.
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            // Skal ikke ændre denne kode. Sæt kode til afviklingsmetoden ovenfor i metoden 'Dispose(bool disposing)'  
            Dispose(disposing: true);
            // After an explicit Dispose the finalizer is suppressed, so Dispose(false) does not
            // run later.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
