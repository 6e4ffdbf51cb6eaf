/*
 * Plugins derive from PluginBase and implement the mandatory file and folder operations, which
 * return values directly instead of an ErrorCode. Each optional operation either does nothing or
 * throws a PluginException carrying NOT_SUPPORTED, so a plugin overrides only the operations it
 * supports. The constructor stores the shared Log and Link. Derived classes extend disposal
 * through Dispose(bool).
 */
namespace PELRILOR.Managed.Interfaces
{
    /// <summary>
    /// Base class for backup plugins.
    /// Emulates the native API "C" vtables.
    /// </summary>
    /// 
    public abstract class PluginBase : IDisposable
    {
        #region Mandatory methods
        /// <summary>
        /// Returns a uint file handle; the other file methods take such a handle as fh.
        /// </summary>
        public abstract uint OpenFile(string path, FileAccessMode mode);
        public abstract uint ReadFile(Span<byte> buffer, uint size, uint fh);
        public abstract void CloseFile(uint fh);
        public abstract FAttributes GetElementAttributes(string path);
        /// <summary>
        /// Entries are appended through fileList.Add, which converts each FAttributes for the
        /// native list.
        /// </summary>
        public abstract void GetListing(string path, FileList fileList);
        public abstract uint WriteFile(ReadOnlySpan<byte> buffer, uint size, uint fh);
        public abstract void SetElementAttributes(string path, FAttributes attributes);
        public abstract void CreateFolder(string path);
        public abstract void DeleteFolder(string path);
        public abstract void DeleteFile(string path);
        #endregion Mandatory methods

        #region Optional methods
        /// <summary>
        /// An override that supports seeking must not call the base, because the base always throws
        /// NOT_SUPPORTED.
        /// </summary>
        public virtual void SeekFile(uint fh, ulong offset)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void OnStop()
        {
        }

        /// <summary>
        /// Returns two ulong values as a tuple; unlike the interface default, this default throws
        /// instead of returning zeros.
        /// </summary>
        public virtual (ulong, ulong) GetDirectorySpaceInfo(string path)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        /// <summary>
        ///  Transfer
        /// </summary>
        /// <returns>batch handle</returns>
        public virtual uint NewReadBatch()
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void AddToReadBatch(string path, uint bh)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void FlushReadBatch(uint bh)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void ReleaseReadBatch(uint bh)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        /// <summary>
        /// Returns the path unchanged unless overridden.
        /// </summary>
        public virtual string EscapeIllegalSymbols(string path)
        {
            return path;
        }

        public virtual void MoveFile(string from, string to)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        /// <summary>
        /// Left empty so callers can bracket work in transactions even when a plugin has none.
        /// </summary>
        public virtual void BeginTransaction()
        {
            // default implementation do nothing
        }

        public virtual void CommitTransaction()
        {
            // default implementation do nothing
        }

        public virtual uint NewWriteBatch()
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void AddToWriteBatch(string path, uint bh)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        public virtual void ReleaseWriteBatch(uint bh)
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }
        #endregion Optional methods

        #region Constructors
        /// <summary>
        /// Log and Link are kept as given; derived classes can replace them through the protected
        /// setters.
        /// </summary>
        public PluginBase(Log log, Link link)
        {
            this.Log = log;
            this.Link = link;
        }
        #endregion Constructors

        #region Members
        public Log Log { get; protected set; }
        public Link Link { get; protected set; }
        #endregion Members

        #region Dispose
        /// <summary>
        /// Set on the first Dispose(bool) call, so later calls from Dispose or the finalizer skip
        /// the cleanup.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Overrides should do their cleanup and then call the base; disposing is false when the
        /// call comes from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // After an explicit disposal the finalizer is suppressed, so Dispose(false) does not
            // run again.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if the object was never disposed explicitly.
        /// </summary>
        ~PluginBase()
        {
            Dispose(false);
        }
        #endregion Dispose
    }
}
