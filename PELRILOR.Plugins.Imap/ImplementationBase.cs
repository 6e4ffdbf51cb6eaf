/*
 * Turns file-system style calls into mailbox operations. Paths are resolved through the Query
 * methods (GetElementAttrbutesQuery, GetListingQuery, DownloadMessageQuery, UploadMessageQuery,
 * FindMessageQuery, DownloadMessagesQuery, CreateFolderQuery), and every failed query is reported
 * through PluginException. Opened messages live in memory streams keyed by a numeric handle, so
 * ReadFile, WriteFile and CloseFile only work after OpenFile has issued that handle. Writes are
 * buffered and uploaded in one piece when the handle is closed. Read batches follow the order
 * NewReadBatch, AddToReadBatch, FlushReadBatch, OpenFile on the batched paths, then
 * ReleaseReadBatch, which frees the downloaded streams (each opened handle reads its own).
 */
using PELRILOR.Managed.Interfaces;
using PELRILOR.Plugins.Imap;


namespace PELRILOR.Plugins.Imap
{
    /// <summary>  
    /// Implements the IMAP plugin interface.  
    /// </summary>  
    internal abstract class ImplementationBase : IMAPSession
    {
        /// <summary>  
        /// The log object to log to.
        /// </summary>  
        protected Log log;

        /// <summary>  
        /// The link.
        /// </summary>  
        protected Link link;

        /// <summary>  
        /// The counter for the opened files.
        /// Is only unique for every open file, but not unique for a single file in time.
        /// </summary>
        private uint openedFilesCounter = 0;

        /// <summary>
        /// The counter for the read batch.
        /// Is only unique for every read batch, but not unique for a single batch in time.
        /// </summary>
        private uint readBatchCounter = 0;

        /// <summary>  
        /// Details about all the messages opened through the OpenFile function.
        /// </summary>  
        private readonly Dictionary<uint, OpenedMessage> openedMessages;

        /// <summary>
        /// Details about all defiend read batches.
        /// </summary>
        private readonly Dictionary<uint, ReadBatch> readBatches;

        /// <summary>
        /// The maximum number of emails in a single batch.
        /// </summary>
        private const int MAX_BATCH_COUNT = 1000;

        /// <summary>
        /// The maximum total size of emails in a single batch.
        /// Set to 128 MB.
        /// </summary>
        private const int MAX_BATCH_SIZE = 128 * 1024 * 1024;


        /// <summary> 
        /// Constructor for the ImplementationBase class.  
        /// </summary> 
        /// <param name="log">  
        /// The log object to log to.  
        /// </param>  
        /// <param name="link">  
        /// The link.  
        /// </param>  
        public ImplementationBase(Log log, Link link) : base(log, link)
        {
            this.log = log;
            this.link = link;

            // Both tables start empty. Every handle issued later is a key here, and the public
            // methods treat a key missing from these tables as an invalid handle.
            this.openedMessages = new Dictionary<uint, OpenedMessage>();
            this.readBatches = new Dictionary<uint, ReadBatch>();
        }

        #region overridden IMAP implementations

        // Get the attributes of a file/folder.  
        public override FAttributes GetElementAttributes(string path)
        {
            // A null result means the path did not resolve to a file or folder, so NotFound is
            // reported instead of returning default attributes.
            FAttributes? attributes = this.GetElementAttrbutesQuery(path);

            if (attributes == null)
            {
                PluginException.NotFound();
            }

            return attributes.Value;
        }

        // Get the listing of a folder.  
        public override void GetListing(string path, FileList fileList)
        {
            // The query fills fileList itself, and its boolean only tells whether the folder path
            // was found.
            bool retValue = this.GetListingQuery(path, fileList);

            if (!retValue)
            {
                PluginException.NotFound();
            }
        }

        // Open a folder/file.  
        public override uint OpenFile(string path, FileAccessMode mode)
        {
            uint newHandle;

            // Only read mode fetches stored data. Every other mode starts from an empty buffer,
            // whose whole content is uploaded when the handle is closed.
            if (mode == FileAccessMode.Read)
            {
                // Checck if this file is part of a read batch.
                ReadBatch? batch = this.FindMessageInReadBatch(path);

                // A path listed in any batch is never downloaded on its own, even before that
                // batch is flushed. In that case the lookup below finds nothing, because
                // DownloadedMessages is still empty.
                if (batch == null)
                {
                    // No batch the file is downloaded directly.
                    MemoryStream data = this.DownloadMessageQuery(path);

                    // Generate a new handle.
                    newHandle = openedFilesCounter++;
                    // Post-increment hands out the current counter value, so handles run 0, 1, 2
                    // and so on. This stream belongs to the handle alone and is disposed on
                    // CloseFile.
                    this.openedMessages.Add(newHandle, new OpenedMessage(path, mode, newHandle, data, null));
                }
                else
                {
                    // The message was downloaded in batch. Load the file stream from there.
                    if (!batch.DownloadedMessages.ContainsKey(path))
                    {
                        // The batch listed the path but its flush returned no stream for it, as
                        // happens when FlushReadBatch has not been called yet.
                        log.Write(LogEvent.FAILURE, "Cannot open message '{0}' for reading. It was not downloaded during the read batch flush.", path);
                        PluginException.Failed();
                    }

                    // Generate a new handle.
                    newHandle = openedFilesCounter++;
                    // The handle reads its own stream over the batch stream's buffer, from the start.
                    // The batch reference tells CloseFile that the batch disposes the data.
                    MemoryStream batchStream = batch.DownloadedMessages[path];
                    this.openedMessages.Add(newHandle, new OpenedMessage(path, mode, newHandle, new MemoryStream(batchStream.GetBuffer(), 0, (int)batchStream.Length, false), batch));
                }
            }
            else
            {
                // Create a new memory stream for the data.
                // Generate a new handle.
                newHandle = openedFilesCounter++;
                // WriteFile fills this empty buffer and CloseFile uploads all of it to the path.
                this.openedMessages.Add(newHandle, new OpenedMessage(path, mode, newHandle, new MemoryStream(), null));
            }

            return newHandle;
        }

        // Read a file.
        public override uint ReadFile(Span<byte> buffer, uint size, uint fh)
        {
            // The size argument is not used. Read fills at most buffer.Length bytes from the
            // stream's current position, and that position advances from call to call.
            if (!this.openedMessages.ContainsKey(fh))
            {
                log.Write(LogEvent.FAILURE, "Cannot read message. Invalid message handle '{0}'.", fh);
                PluginException.Failed();
            }

            int dataRead = this.openedMessages[fh].Stream.Read(buffer);

            // A count of zero only comes from an exhausted stream or an empty buffer, and it is
            // reported as Eof rather than returned.
            if (dataRead == 0)
            {
                PluginException.Eof();
            }

            return (uint)dataRead;
        }

        // Write to a file.
        public override uint WriteFile(ReadOnlySpan<byte> buffer, uint size, uint fh)
        {
            if (!this.openedMessages.ContainsKey(fh))
            {
                log.Write(LogEvent.FAILURE, "Cannot read message. Invalid message handle '{0}'.", fh);
                PluginException.Failed();
            }

            // A MemoryStream grows as needed, so the whole buffer is appended at the current
            // position and the given size is returned as the count written.
            this.openedMessages[fh].Stream.Write(buffer);
            return size;
        }

        // Close a file/folder.
        public override void CloseFile(uint fh)
        {
            if (!this.openedMessages.ContainsKey(fh))
            {
                log.Write(LogEvent.FAILURE, "Cannot read message. Invalid message handle '{0}'.", fh);
                PluginException.Failed();
            }

            OpenedMessage om = this.openedMessages[fh];

            // Read handles have nothing to upload. Only streams this handle owns are disposed,
            // while batch streams stay alive until ReleaseReadBatch.
            if (om.Mode == FileAccessMode.Read)
            {
                // Close own memory streams.
                if (om.ReadBatch == null)
                {
                    om.Stream.Dispose();
                }

                this.openedMessages.Remove(fh);
                return;
            }

            // Rewind the buffer.
            om.Stream.Position = 0;

            // Upload the data and close the stream.
            bool retValue = this.UploadMessageQuery(om.Path, om.Stream);

            // Close data buffer.
            om.Stream.Dispose();

            // Remove file from list.
            this.openedMessages.Remove(fh);

            // The stream is disposed and the handle removed before the result is checked, so the
            // handle is freed even when the upload fails.
            if (!retValue)
            {
                PluginException.Failed();
            }
        }

        // Create a new folder.  
        public override void CreateFolder(string path)
        {
            // CreateFolderQuery signals failure with false, and that is turned into Failed.
            if (!this.CreateFolderQuery(path))
            {
                PluginException.Failed();
            }
        }

        /// <summary>  
        /// Creates a new read batch.
        /// </summary>
        /// <returns>  
        /// The handle of the new read batch.
        /// </returns>  
        public override uint NewReadBatch()
        {
            uint batchHandle;

            // Batch handles come from their own counter, so a batch handle and a file handle can
            // carry the same number. Each new batch starts with no folder, no paths and a total
            // size of 0.
            batchHandle = readBatchCounter++;
            this.readBatches.Add(batchHandle, new ReadBatch());

            return batchHandle;
        }

        // Add a file to the read batch.
        public override void AddToReadBatch(string path, uint bh)
        {
            if (!this.readBatches.ContainsKey(bh))
            {
                log.Write(LogEvent.FAILURE, "Cannot add message '{0}' to the read batch. Invalid batch handle '{1}'.", path, bh);
                PluginException.Failed();
            }

            ReadBatch batch = this.readBatches[bh];

            // The limits are checked against the totals so far, before the new message is added.
            // Once a batch has passed MAX_BATCH_COUNT entries or MAX_BATCH_SIZE bytes, further
            // adds are refused with Eof.
            if ((batch.Messages.Count > MAX_BATCH_COUNT) || (batch.TotalSize > MAX_BATCH_SIZE))
            {
                PluginException.Eof();
            }

            (IMAPSessionFolder, IMAPSessionMessage)? messageData = this.FindMessageQuery(path);

            // The lookup yields the message's folder and its summary. The summary's size feeds the
            // size check and the running total below.
            if (messageData == null)
            {
                log.Write(LogEvent.FAILURE, "Cannot add message '{0}' to the read batch. It does not exist.", path, bh);
                PluginException.NotFound();
            }

            // The flush downloads from batch.Folder alone, so all messages of a batch must sit in
            // one folder. Folders are compared by reference, and a message from another folder is
            // refused with Eof.
            if ((batch.Folder != null) && (!ReferenceEquals(batch.Folder, messageData.Value.Item1)))
            {
                PluginException.Eof();
            }

            // A message whose size is unknown passes this check and adds 0 to TotalSize below.
            if (messageData.Value.Item2.Attributes.Size != null && messageData.Value.Item2.Attributes.Size > 32 * 1024 * 1024)
            {
                // Messages with more than 32 MB close the connection. Start a new batch.
                PluginException.NotSuppored();
            }

            // The first accepted message fixes the batch folder, and later calls keep it.
            batch.Folder ??= messageData.Value.Item1;
            batch.Messages.Add(path);
            batch.TotalSize += messageData.Value.Item2.Attributes.Size.GetValueOrDefault();
        }

        // Flushes the read batch and loads the results.
        public override void FlushReadBatch(uint bh)
        {
            if (!this.readBatches.ContainsKey(bh))
            {
                log.Write(LogEvent.FAILURE, "Cannot flush the read batch {0}. Invalid batch handle '{0}'.", bh);
                PluginException.Failed();
            }

            ReadBatch batch = this.readBatches[bh];
            if (batch.Messages.Count > 0)
            {
                // An empty batch is never sent. Folder cannot be null here, because AddToReadBatch
                // assigns it before the first path is added. The spread copies the path set into a
                // new collection for the query, and the returned streams replace
                // DownloadedMessages.
                batch.DownloadedMessages = this.DownloadMessagesQuery(batch.Folder, [.. batch.Messages]);
            }
        }

        // Release a read batch.
        public override void ReleaseReadBatch(uint bh)
        {
            if (!this.readBatches.ContainsKey(bh))
            {
                log.Write(LogEvent.FAILURE, "Cannot release the read batch {0}. Invalid batch handle '{0}'.", bh);
                PluginException.Failed();
            }

            // Disposing the batch disposes every downloaded stream. Read handles opened from it
            // keep their own streams over the same data until they are closed.
            this.readBatches[bh].Dispose();
            this.readBatches.Remove(bh);
        }

        // Set the attributes of a file/directory.  
        public override void SetElementAttributes(string path, FAttributes attributes)
        {

        }

        // Delete a file.  
        public override void DeleteFile(string path)
        {

        }

        // Delete a folder.  
        public override void DeleteFolder(string path)
        {

        }
        #endregion


        #region private methods

        /// <summary>  
        /// Find the path of a message which is part of a read batch.
        /// </summary>
        /// <param name="path">  
        /// The path of the message to find.  
        /// </param>
        /// <returns>  
        /// The read batch that contains the message. Null if no message found.
        /// </returns>  
        private ReadBatch? FindMessageInReadBatch(string path)
        {
            // Scans every batch in turn and returns the first one, in dictionary enumeration
            // order, that lists the path, whether or not it has been flushed.
            foreach (KeyValuePair<uint, ReadBatch> entry in this.readBatches)
            {
                if (entry.Value.Messages.Contains(path))
                {
                    return entry.Value;
                }
            }

            return null;
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>  
        /// Dispose of IMAP session.  
        /// </summary>  
        /// <param name="disposing">  
        /// Whether the object is being disposed.  
        /// </param>  
        protected override void Dispose(bool disposing)
        {
            // The flag ensures the streams are released only once, even if Dispose is called
            // repeatedly, while base.Dispose still runs on every call.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // dispose not handled stream data
                    foreach (KeyValuePair<uint, OpenedMessage> entry in this.openedMessages)
                    {
                        // Handles opened from a batch dispose their own stream here, and the batch
                        // below disposes the stream whose buffer they read.
                        entry.Value.Dispose();
                    }
                    this.openedMessages.Clear();

                    foreach (KeyValuePair<uint, ReadBatch> entry in this.readBatches)
                    {
                        entry.Value.Dispose();
                    }
                    this.readBatches.Clear();
                }

                disposedValue = true;
            }

            base.Dispose(disposing);
        }

        #endregion

        /// <summary>  
        /// Details about an opened message.
        /// </summary>  
        private class OpenedMessage : IDisposable
        {
            /// <summary>  
            /// The message being referenced.  
            /// </summary>  
            public string Path { get; set; }

            /// <summary>  
            /// Whether to open as read-only or read-write.  
            /// </summary>  
            public FileAccessMode Mode { get; set; }

            /// <summary>  
            /// The file handle.  
            /// </summary>  
            public uint Handle { get; set; }

            /// <summary>  
            /// The stream with the message data.  
            /// </summary>  
            public MemoryStream Stream { get; set; }

            /// <summary>  
            /// The reference to the read batch if the message was downloaded in batch.  
            /// </summary>  
            public ReadBatch? ReadBatch { get; set; }

            /// <summary>  
            /// Creates a new details object for an opened message.  
            /// </summary>  
            /// <param name="handle">  
            /// The file handle.  
            /// </param>  
            /// <param name="mode">  
            /// Whether the file it opened in read or write mode.  
            /// </param>  
            /// <param name="stream">  
            /// The stream with the message data.  
            /// </param>  
            /// <param name="readBatch">  
            /// The reference to the read batch if the message was downloaded in batch.  
            /// </param>  
            public OpenedMessage(string path, FileAccessMode mode, uint handle, MemoryStream stream, ReadBatch? readBatch)
            {
                // The caller's stream is stored as given. For batch reads it is a stream over the
                // buffer of the one held in the batch's DownloadedMessages.
                this.Path = path;
                this.Mode = mode;
                this.Handle = handle;
                this.Stream = stream;
                this.ReadBatch = readBatch;
            }

            #region IDisposable Support
            private bool disposedValue = false;
            /// <summary>
            /// The stream is only touched on the Dispose path, never from the finalizer, where it
            /// may already have been finalized.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposedValue)
                {
                    if (disposing)
                    {
                        // dispose not handled stream data
                        this.Stream.Dispose();
                    }

                    this.disposedValue = true;
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            ~OpenedMessage()
            {
                Dispose(false);
            }
            #endregion
        }

        /// <summary>  
        /// Details about a batch of messages to download.
        /// </summary>  
        private class ReadBatch : IDisposable
        {
            /// <summary>  
            /// The handle of the read bath.  
            /// </summary>  
            public uint Handle { get; set; }

            /// <summary>  
            /// The folder of the messages.  
            /// </summary>
            public IMAPSessionFolder? Folder { get; set; }

            /// <summary>  
            /// The total size of all messages.  
            /// </summary>
            public ulong TotalSize { get; set; }

            /// <summary>  
            /// The list of messages that should be downloaded.  
            /// </summary>
            public HashSet<string> Messages { get; set; }

            /// <summary>  
            /// The downloaded messages.  
            /// </summary>
            public Dictionary<string, MemoryStream> DownloadedMessages { get; set; }

            /// <summary>  
            /// Creates a new details object for a new read batch.  
            /// </summary>  
            public ReadBatch()
            {
                // Handle stays 0. The batch is identified by its key in readBatches.
                this.Handle = 0;
                this.TotalSize = 0;
                this.Folder = null;
                this.Messages = new HashSet<string>();
                this.DownloadedMessages = new Dictionary<string, MemoryStream>();
            }

            #region IDisposable Support
            private bool disposedValue = false;
            /// <summary>
            /// Only the downloaded streams are owned and disposed. The path set and the folder
            /// reference are left as they are.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposedValue)
                {
                    if (disposing)
                    {
                        // dispose not handled stream data
                        foreach (KeyValuePair<string, MemoryStream> entry in this.DownloadedMessages)
                        {
                            entry.Value.Dispose();
                        }
                        this.DownloadedMessages.Clear();
                    }

                    this.disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            ~ReadBatch()
            {
                Dispose(false);
            }
            #endregion
        }
    }
}
