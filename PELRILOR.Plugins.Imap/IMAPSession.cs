namespace PELRILOR.Plugins.Imap
{
    using PELRILOR.Managed.Interfaces;
    using MailKit;
    using MailKit.Net.Imap;
    using MailKit.Search;
    using MailKit.Security;
    using MimeKit;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Text;
    using System.Threading;

    internal abstract class IMAPSession : PluginBase
    {
        private readonly Managed.Interfaces.Log log;
        private ImapClient client;

        private readonly IMAPSessionFolder root;

        // Monitoring/logic fields
        private bool disconnectedFired = false;
        private bool disconnectedExceptionsRaised = false;

        private bool disposedValue;

        private class ImapFolderEqualityComparer : IEqualityComparer<ImapFolder>
        {
            public bool Equals(ImapFolder? x, ImapFolder? y)
            {
                // Handle the case where both are null, which means items are equal.
                if (ReferenceEquals(x, y)) return true;

                // Handle the case where one is null and the other is not.
                if (x is null || y is null) return false;

                return x.FullName.Replace(x.DirectorySeparator, '/') == y.FullName.Replace(y.DirectorySeparator, '/');
            }

            public int GetHashCode([DisallowNull] ImapFolder obj)
            {
                return obj.FullName.Replace(obj.DirectorySeparator, '/').GetHashCode();
            }
        }

        protected abstract string GetServerHost();
        protected abstract int GetServerPort();
        protected abstract SecureSocketOptions GetServerSslMode();
        protected abstract SaslMechanism GetServerCredentials();

        public IMAPSession(Managed.Interfaces.Log log, Link link) : base(log, link)
        {
            this.log = log;
            client = new ImapClient();
            root = new IMAPSessionFolder();
        }

        //--------------------------------------------------------

        /// <summary>
        /// Fetches and synchronizes IMAP folders from the server, updating the local cache with their information and listings.
        /// </summary>
        protected void SynchronizeFolders()
        {
            Log.Write(LogEvent.MESSAGE, "Fetching folders from the server");
            var collectedFolders = new HashSet<ImapFolder>(new ImapFolderEqualityComparer());
            
            log.Write(LogEvent.MESSAGE, "Fetching folders from personal namespaces");
            FetchAllFoldersFromNamespaces(collectedFolders, client.PersonalNamespaces);
            log.Write(LogEvent.MESSAGE, "Fetching folders from shared namespaces");
            FetchAllFoldersFromNamespaces(collectedFolders, client.SharedNamespaces);
            log.Write(LogEvent.MESSAGE, "Fetching folders from other namespaces");
            FetchAllFoldersFromNamespaces(collectedFolders, client.OtherNamespaces);

            // If we already can't find the INBOX, let's emulate the logic other clients use. The INBOX is a special folder that's represented by the
            // path "INBOX". All mail clients can find the inbox this folder at any point in time by requesting this path.
            if (collectedFolders.FirstOrDefault(f => f.FullName.Equals("INBOX", StringComparison.InvariantCultureIgnoreCase)) == null)
            {
                Log.Write(LogEvent.MESSAGE, "The INBOX folder was not fetched from namespaces, fallback to auto detection");
                var inbox = AsImapFolder(client.Inbox);
                if (inbox == null)
                {
                    log.Write(LogEvent.FAILURE, "Failed to auto detect the INBOX folder");
                }
                else
                {
                    Log.Write(LogEvent.MESSAGE, FormatImapFolder(inbox));

                    if (inbox.FullName == string.Empty)
                    {
                        // WORKAROUND: In Mercury's FS, namespaces can begin with "" (empty string) and it causes infinite recursion.
                        //             This treats the odd server if it were to return this. But at least it shouldn't put any noticable overhead.
                        root.Subfolders.Add("INBOX", new IMAPSessionFolder() { InternalFolder = inbox, NeedsSynchronization = true });
                    }
                    else
                    {
                        collectedFolders.Add(inbox);
                    }
                }
            }

            // Order by length so parent folders are always defined before child folders.
            var orderedCollectedFolders = collectedFolders.OrderBy(f => f.FullName.Length);

            // Let the world know.
            Log.Write(LogEvent.MESSAGE, "Server is reporting the following folders:");
            foreach (var folder in orderedCollectedFolders)
            {
                try
                {
                    // This is a best-effort to fetch the folder statistics.
                    folder.Status(StatusItems.Count | StatusItems.Size, default);
                }
                catch { }

                Log.Write(LogEvent.MESSAGE, "{0} (Count = {1}, Size = {2}, Flags = {3})",
                    folder.FullName.Replace(folder.DirectorySeparator, '/'),
                    folder.Count,
                    folder.Size.HasValue ? folder.Size.Value.ToString() : "Unknown",
                    folder.Attributes.ToString());
            }

            foreach (ImapFolder folder in orderedCollectedFolders)
            {
                AddFolderToCache(folder);
            }

            root.NeedsSynchronization = false;
        }

        /// <summary>
        /// Recursively fetches and collects ImapFolder objects from the provided namespaces.
        /// </summary>
        private void FetchAllFoldersFromNamespaces(HashSet<ImapFolder> folders, FolderNamespaceCollection namespaces)
        {
            foreach (var @namespace in namespaces)
            {
                log.Write(LogEvent.MESSAGE, $"Namespace (Path = {@namespace.Path}; DirectorySeparator = {@namespace.DirectorySeparator})");
                var folder = AsImapFolder(client.GetFolder(@namespace)); // By definition, every namespace is always an IMAP folder.
                if (folder == null) continue;

                // Should we check if the folder exists physically? Id est, call GetSubFolders(true)? The problem is that we cannot stat folders without a special
                // permission, which is not even supported in most IMAP servers. We can fake it by calling IMailFolder.GetSubfolders(StatusItems...) and if it contains
                // something like Count, that means we stat'ed the folder successfully.

                var folderQueue = new Queue<ImapFolder>();
                folderQueue.Enqueue(folder);

                while (folderQueue.Count > 0)
                {
                    var nextFolder = folderQueue.Dequeue();
                    log.Write(LogEvent.MESSAGE, FormatImapFolder(nextFolder) ?? "");

                    // WORKAROUND: In Mercury's FS, namespaces can begin with "" (empty string) and it causes infinite recursion.
                    //             This treats the odd server if it were to return this. But at least it shouldn't put any noticable overhead.
                    if (nextFolder.Name != string.Empty)
                    {
                        folders.Add(nextFolder);
                    }

                    foreach (var sub in nextFolder.GetSubfolders(false, default))
                    {
                        var subImapFolder = AsImapFolder(sub);
                        if (subImapFolder != null)
                        {
                            // This will check later folder objects and reuse previous objects when there's duplicates.
                            // Also, they might be unsorted by path length, but that's addressed before synchronizing the cache.
                            folderQueue.Enqueue(subImapFolder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A wrapper for <see cref="IMailFolder"/> that type casts to <see cref="ImapFolder"/> and 
        /// writes a log entry on failure. If the object is null, returns null.
        /// </summary>
        /// <param name="folder"></param>
        private ImapFolder? AsImapFolder(IMailFolder? folder)
        {
            if (folder == null)
            {
                return null;
            }
            else
            {
                var castedFolder = folder as ImapFolder;
                if (folder is not ImapFolder)
                {
                    log.Write(LogEvent.WARNING, $"{folder.FullName} is not an ImapFolder");
                }
                return castedFolder;
            }
        }

        /// <summary>
        /// Returns a formatted text containing all <see cref="ImapFolder"/> properties.
        /// </summary>
        /// <param name="folder"></param>
        private string FormatImapFolder(ImapFolder folder)
        {
            var sz = folder.Size.HasValue ? folder.Size.Value.ToString() : "Unknown";
            var sb = new StringBuilder();
            sb.Append(folder.Name);
            sb.Append(" (");
            sb.Append($"Name = {folder.Name}; ");
            sb.Append($"DirectorySeparator = {folder.DirectorySeparator}; ");
            sb.Append($"IsNamespace = {folder.IsNamespace}; ");
            sb.Append($"CanOpen = {folder.CanOpen}; ");
            sb.Append($"UidValidity = {folder.UidValidity}; ");
            sb.Append($"UidNext = {folder.UidNext}; ");
            sb.Append($"Count = {folder.Count}; ");
            sb.Append($"Size = {sz}; ");
            sb.Append($"Attributes = {folder.Attributes}");
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Adds an <see cref="ImapFolder"/> to the internal server cache as an <see cref="IMAPSessionFolder"/>.
        /// </summary>
        /// <param name="folder"></param>
        private void AddFolderToCache(ImapFolder folder)
        {
            var pathComponents = SplitPath(folder.FullName, folder.DirectorySeparator).ToArray();
            var folderSpan = new ReadOnlySpan<string>(pathComponents, 0, pathComponents.Length - 1);
            var parentFolder = GetOrCreateFakeCachedFolder(folderSpan);
            if (parentFolder.Subfolders.TryGetValue(folder.Name, out IMAPSessionFolder sessionFolder))
            {
                sessionFolder.PreviousValidity = sessionFolder.InternalFolder.UidValidity;
                sessionFolder.InternalFolder = folder;
                // We still need to flag it since its folder references we have cached are outdated.
                sessionFolder.NeedsSynchronization = true;
            }
            else
            {
                sessionFolder = new IMAPSessionFolder
                {
                    InternalFolder = folder,
                    NeedsSynchronization = true
                };
                parentFolder.Subfolders.Add(folder.Name, sessionFolder);
            }
        }

        //---------------------------------------------------------

        /// <summary>
        ///     Connects to the server and fetches all profile folders, storing their info in the relevant fields.<br />
        ///     This method must be called at the start of most methods to ensure we always have an active connection and up-to-date folder statistics. If you must, it is also possible to call this method at the beginning of the SVN process and let it run unnecessary times.<br />
        /// </summary>
        private void Connect()
        {
            client.Disconnected += Client_Disconnected;
            client.Connect(GetServerHost(), GetServerPort(), GetServerSslMode());

            Log.Write(LogEvent.MESSAGE, "Server capabilities: {0}", client.Capabilities.ToString());

            Log.Write(LogEvent.MESSAGE, "Server is reporting the following auth mechanisms:");
            foreach (var authMechanism in client.AuthenticationMechanisms)
            {
                Log.Write(LogEvent.MESSAGE, authMechanism);
            }

            var credMechanism = GetServerCredentials();
            // Some authentication methods do not use SASL, so they authenticate with plain user name and password.
            if (credMechanism is FakeSaslMechanism)
            {
                client.Authenticate(credMechanism.Credentials.UserName, credMechanism.Credentials.Password);
            }
            else
            {
                client.Authenticate(credMechanism);
            }

            SynchronizeFolders();
        }

        private void Client_Disconnected(object? sender, MailKit.DisconnectedEventArgs e)
        {
            disconnectedFired = true;
        }

        /// <summary>
        /// Checks if our connection is in an inconsistent state, we should reconnect, and attempt to restore an operating connection.
        /// </summary>
        protected virtual bool ShouldReconnect()
        {
            return disconnectedFired ||
                disconnectedExceptionsRaised ||
                !client.IsConnected ||
                !client.IsAuthenticated;
        }

        private bool TryConnect()
        {
            try
            {
                if (ShouldReconnect())
                {
                    client.Dispose();
                    disconnectedFired = false;
                    disconnectedExceptionsRaised = false;
                    client = new ImapClient();
                    Connect();
                }
                return true;
            }
            catch (Exception e)
            {
                log.Write(LogEvent.FAILURE, "Could not connect to the IMAP server");
                log.Write(LogEvent.FAILURE, e);
                return false;
            }
        }

        private T Query<T>(Func<T> func)
        {
            if (root.NeedsSynchronization)
            {
                // It's the first time the server is fetching folders, just connect here and call the method again.
                Connect();
                return func.Invoke();
            }
            else
            {
                // Retry the query with an exponential backoff window. Try to reconnect between queries as well.
                var retryWindow = new TimeSpan[] { TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1) };
                foreach (TimeSpan waitTime in retryWindow)
                {
                    if (TryConnect())
                    {
                        try
                        {
                            return func.Invoke();
                        }
                        catch (Exception e)
                        {
                            var stackTrace = ExceptionDispatchInfo.Capture(e);
                            if (!DoesExceptionCauseDisconnect(e) && !DoesExceptionContainDisconnectionMessage(e))
                            {
                                // If the exception was thrown by our code and not by MailKit, this is some real async issue.
                                stackTrace.Throw();
                            }
                            disconnectedExceptionsRaised = true;
                            log.Write(LogEvent.FAILURE, e);
                        }
                    }

                    if (waitTime == retryWindow[^1])
                    {
                        break;
                    }
                    log.Write(LogEvent.FAILURE, "Retrying...");
                    Thread.Sleep(waitTime);
                }

                log.Write(LogEvent.FAILURE, "Could not connect to the IMAP server in {0} attempts.", retryWindow.Length);
                throw new PluginException(PELRILOR.Managed.Interfaces.ErrorCode.CRITICAL);
            }
        }

        // --------------------------------------------------------

        /// <summary>
        /// Queries the server to find a message, return its metadata.<br />
        /// This will always perform a full folder listing to ensure the latest data available is being returned.<br />
        /// If the specified message does not exist, returns <see langword="null"/>.
        /// </summary>
        /// <param name="path"></param>
        /// <exception cref="InvalidOperationException"></exception>
        public (IMAPSessionFolder, IMAPSessionMessage)? FindMessageQuery(string path)
        {
            return Query(() => { return FindMessageInternal(path); });
        }

        /// <summary>
        /// [Using the latest cached data] Gets the attributes of a file or folder in the server.<br />
        /// We can track message classes if <c>MessageFlags</c> is defined in the <c>MessageSummaryItems</c> bitmask when performing a full folder listing.<br />
        /// If the message or folder do not exist on the server, returns <see langword="null"/>.
        /// </summary>
        public FAttributes? GetElementAttrbutesQuery(string path)
        {
            return Query(() => { return GetElementAttrbutesInternal(path); });
        }

        /// <summary>
        /// [Using the latest cached data] Gets the path, size, and last modification time of the specified file or folder contained in the given directory.<br />
        /// This will always perform a full folder listing to ensure the latest data available is being returned.<br />
        /// If <param name="path"></param> is not a folder, returns <see langword="false"/>.
        /// </summary>
        public bool GetListingQuery(string path, FileList listing)
        {
            return Query(() => { return GetListingInternal(path, listing); });
        }

        /// <summary>
        /// Downloads a message into a stream using the specified path.<br />
        /// Instead of a using statement, you should call <see cref="MemoryStream.Dispose"/>. Also, since the message is being written into memory,
        /// it is also be used as a MIME message class instance so it is possible to save in the database directly if you retrieve its data (<see cref="MemoryStream.ToArray"/>).
        /// Avoid using huge messages since they could crash the program.
        /// </summary>
        public MemoryStream DownloadMessageQuery(string path)
        {
            return Query(() => { return DownloadMessageInternal(path); });
        }

        /// <summary>
        /// Downloads a collection of messages at once inside a <see cref="Dictionary{TKey, TValue}"/> using the specified file paths in <param name="paths"></param>.<br />
        /// This method is more performant than downloading one message at a time and will download them efficiently at once.<br />
        /// The output stream works like <see cref="DownloadMessageQuery(string)"/> and <see cref="DownloadMessageInternal(string)"/>.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="paths"></param>
        /// <returns></returns>
        public Dictionary<string, MemoryStream> DownloadMessagesQuery(IMAPSessionFolder folder, List<string> paths)
        {
            return Query(() => { return DownloadMessagesInternal(folder, paths); });
        }

        /// <summary>
        /// Creates a new folder inside a parent folder. This operation is executed as straight as possible and throws meaningful exceptions when necessary.<br />
        /// By design, this operation queries the parent folder to check if the parent folder already exists. This call will always perform a full folder listing.<br />
        /// The paths must use the slash character '/' for path separators and there's nothing that solves having more of them in a row: if a path contains "//", it's up to the server to
        /// determine how to treat that.
        /// </summary>
        public bool CreateFolderQuery(string path)
        {
            return Query(() => { return CreateFolderInternal(path); });
        }

        /// <summary>
        /// Writes an instance of <see cref="MemoryStream"/> containing a MIME message into an IMAP folder. If you need to, you can create such a class by constructing an instance of <see cref="MimeMessage"/> and then exporting it.<br />
        /// By design, this operation queries the parent folder to check if the parent folder already exists. This call will always perform a full folder listing.<br />
        /// The paths must use the slash character '/' for path separators and there's nothing that solves having more of them in a row: if a path contains "//", it's up to the server to
        /// determine how to treat that. This also checks if the not-yet existing file already exists and avoids reuploading it again if so.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public bool UploadMessageQuery(string path, MemoryStream stream)
        {
            return Query(() => { return UploadMessageInternal(path, stream); });
        }

        /// <summary>
        /// Queries the server to find a message and return its metadata. This will always perform a full folder listing to ensure the latest data available is being returned.<br />
        /// If the specified message does not exist, returns <see langword="null"/>.
        /// </summary>
        /// <param name="path"></param>
        /// <exception cref="InvalidOperationException"></exception>
        private (IMAPSessionFolder, IMAPSessionMessage)? FindMessageInternal(string path)
        {
            if (!path.EndsWith(".eml")) throw new InvalidOperationException($"{path} is not a message path.");
            var pathComponents = SplitPath(path, '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);
            var messageName = pathComponents.Last();

            var search = GetCachedFolder(folderPath);
            if (search == null)
            {
                return null;
            }
            else
            {
                SynchronizeFolder(search);
                var found = search.MessagesTable.TryGetValue(messageName, out IMAPSessionMessage ret);
                if (!found)
                {
                    return null;
                }
                else
                {
                    return (search, ret);
                }
            }
        }

        /// <summary>
        /// Queries the server to get the attributes of a file or folder.<br />
        /// We can track message classes if <c>MessageFlags</c> is defined in the <c>MessageSummaryItems</c> bitmask when performing a full folder listing.<br />
        /// If the message or folder do not exist on the server, returns <see langword="null"/>.
        /// </summary>
        private FAttributes? GetElementAttrbutesInternal(string path)
        {
            var pathComponents = SplitPath(path, '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);
            var messageName = pathComponents.Last();

            var search = GetCachedFolder(folderPath);
            if (search == null)
            {
                return null;
            }
            else
            {
                SynchronizeFolder(search);

                // First we're searching for a message.
                if (messageName.EndsWith(".eml") && search.MessagesTable.TryGetValue(messageName, out IMAPSessionMessage? message))
                {
                    return new FAttributes()
                    {
                        CreationDate = message.Attributes.CreationDate,
                        LastAccessDate = message.Attributes.LastAccessDate,
                        LastModificationDate = message.Attributes.LastModificationDate,
                        Size = message.Attributes.Size,
                        Type = message.Attributes.Type,
                        Custom = message.Attributes.Custom
                    };
                }

                // Then we're searching for a folder.
                if (search.Subfolders.ContainsKey(messageName))
                {
                    return new FAttributes()
                    {
                        Type = FileType.Directory,
                    };
                }

                return null;
            }
        }

        /// <summary>
        /// Queries the server to retrieve the path, size, and last modification time of the specified file or folder contained in the given directory.<br />
        /// This will always perform a full folder listing to ensure the latest data available is being returned.<br />
        /// If <param name="path"></param> is not a folder, returns <see langword="false"/>.
        /// </summary>
        private bool GetListingInternal(string path, FileList listing)
        {
            var search = GetCachedFolder(path);
            if (search == null)
            {
                return false;
            }
            else
            {
                SynchronizeFolder(search);

                foreach (var folder in search.Subfolders)
                {
                    var attribs = new FAttributes()
                    {
                        Type = FileType.Directory
                    };
                    listing.Add(folder.Key, attribs);
                }


                foreach (var message in search.MessagesList)
                {
                    var attribs = new FAttributes()
                    {
                        CreationDate = message.Attributes.CreationDate,
                        LastAccessDate = message.Attributes.LastAccessDate,
                        LastModificationDate = message.Attributes.LastModificationDate,
                        Size = message.Attributes.Size,
                        Type = message.Attributes.Type,
                        Custom = message.Attributes.Custom
                    };
                    listing.Add(message.Name, attribs);
                }
                return true;
            }
        }

        /// <summary>
        /// Queries the server to download a message into a <see cref="MemoryStream"/>.<br />
        /// Instead of a using statement, you should call <see cref="MemoryStream.Dispose"/>. Also, since the message is being written into memory,
        /// it is also be used as a MIME message class instance so it is possible to save in the database directly if you retrieve its data (<see cref="MemoryStream.ToArray"/>).
        /// Avoid using huge messages since they could crash the program.
        /// </summary>
        private MemoryStream DownloadMessageInternal(string path)
        {
            var pathComponents = SplitPath(path, '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);
            var messageName = pathComponents.Last();

            var search = GetCachedFolder(folderPath) ??
                throw new InvalidOperationException($"Parent folder of {path} does not exist");
            SynchronizeFolder(search);
            if (!search.MessagesTable.TryGetValue(messageName, out IMAPSessionMessage? message))
            {
                throw new InvalidOperationException($"Message {path} does not exits");
            }
            SelectFolder(search);
            using var stream = search.InternalFolder.GetStream(message.MessageSummary.UniqueId);

            // HACK: If we were too liberal when configuring the cache window size, it will cache the entire folder
            //       into memory and cause out of memory exceptions. This call will break the thread instead, but
            //       at least not crash the whole process.
            var ret = new MemoryStream();
            stream.CopyTo(ret);
            ret.Position = 0;
            return ret;
        }

        /// <summary>
        /// Queries the server to download a collection of messages at once inside a <see cref="Dictionary{TKey, TValue}"/> using the specified file paths in <param name="paths"></param>.<br />
        /// This method is more performant than downloading one message at a time and will download them efficiently at once.<br />
        /// The output stream works like <see cref="DownloadMessageQuery(string)"/> and <see cref="DownloadMessageInternal(string)"/>.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="paths"></param>
        private Dictionary<string, MemoryStream> DownloadMessagesInternal(IMAPSessionFolder folder, List<string> paths)
        {
            var pathComponents = SplitPath(paths.First(), '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);

            SynchronizeFolder(folder);

            var uids = new List<UniqueId>();
            var uidsLookup = new Dictionary<UniqueId, string>();
            foreach (var path in paths)
            {
                pathComponents = SplitPath(path, '\\');
                folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);
                var messageName = pathComponents.Last();

                if (!folder.MessagesTable.TryGetValue(messageName, out IMAPSessionMessage? message))
                {
                    // Using a dictionary, we cannot assign null keys or values, so we skip unexisting messages instead! That means we won't write anything for unexisting
                    // messages, and won't have the key in the dictionary either, so we'll be able to determine if the message exists or not with `TryGetValue`.
                    log.Write(LogEvent.FAILURE, "Message {0} does not exist in folder {1}", path, folder.InternalFolder.FullName);
                    continue;
                }

                uids.Add(message.MessageSummary.UniqueId);
                uidsLookup.Add(message.MessageSummary.UniqueId, path);
            }

            SelectFolder(folder);

            var result = new Dictionary<string, MemoryStream>();
            folder.InternalFolder.GetStreams(uids, (ImapFolder _, int _, UniqueId uid, Stream stream) =>
            {
                var memStream = new MemoryStream();
                stream.CopyTo(memStream);
                memStream.Position = 0;
                result.Add(uidsLookup[uid], memStream);
            });
            return result;
        }

        /// <summary>
        /// Queries the server to create a new folder inside a parent folder. This operation is executed as straight as possible and throws meaningful exceptions when necessary.<br />
        /// By design, this operation queries the parent folder to check if the parent folder already exists. This call will always perform a full folder listing.<br />
        /// The paths must use the slash character '/' for path separators and there's nothing that solves having more of them in a row: if a path contains "//", it's up to the server to
        /// determine how to treat that.
        /// </summary>
        private bool CreateFolderInternal(string path)
        {
            var pathComponents = SplitPath(path, '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);
            var folderName = pathComponents.Last();

            var parent = GetCachedFolder(folderPath) ??
                throw new InvalidOperationException($"Parent folder of {path} does not exist");

            ImapFolder newFolder;
            if (parent.InternalFolder == null)
            {
                newFolder = (ImapFolder)client.GetFolder(client.PersonalNamespaces.First()).Create(folderName, true);
            }
            else
            {
                SelectFolder(parent);
                newFolder = (ImapFolder)parent.InternalFolder.Create(folderName, true);
            }
            var newFolderListing = new IMAPSessionFolder
            {
                InternalFolder = newFolder,
                NeedsSynchronization = true
            };
            parent.Subfolders.Add(folderName, newFolderListing);

            // If no exception is thrown, creation succeed.
            return true;
        }

        /// <summary>
        /// Queries the server to write an instance of <see cref="MemoryStream"/> containing a MIME message into an IMAP folder.<br />
        /// By design, this operation queries the parent folder to check if the parent folder already exists. This call will always perform a full folder listing.<br />
        /// The paths must use the slash character '/' for path separators and there's nothing that solves having more of them in a row: if a path contains "//", it's up to the server to
        /// determine how to treat that. This also checks if the not-yet existing file already exists and avoids reuploading it again if so.
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        private bool UploadMessageInternal(string path, MemoryStream stream)
        {
            var pathComponents = SplitPath(path, '\\');
            var folderPath = pathComponents.AsSpan(0, pathComponents.Length - 1);

            var parentFolder = GetCachedFolder(folderPath) ??
                throw new InvalidOperationException($"Parent folder of {path} does not exist");
            SynchronizeFolder(parentFolder, true); // We need MD5 hashlookup tables.
            SelectFolder(parentFolder);

            var mime = MimeMessage.Load(stream);
            if (MessageHash.CustomTryGetValue(parentFolder.HashLookupTable, mime, out IMAPSessionMessage? foundMessage))
            {
                log.Write(LogEvent.MESSAGE, "Message {0} already exist in the mailbox folder ({1}), not uploading", path, foundMessage.Name);
                // Pretend our job is done here. Even though there's the possibility of failing to properly upload a message and getting this behaviour, this
                // is a very special and odd case.
                return true;
            }
            parentFolder.InternalFolder.Append(mime, MessageFlags.None, mime.Date);
            // The listing and the hash lookup table no longer hold every message of the folder.
            parentFolder.NeedsSynchronization = true;

            return true;
        }

        // --------------------------------------------------------

        /// <summary>
        /// Updates the internal cache by performing a full folder listing. Used in some operations that require streaming in real time the contents of a mailbox.
        /// </summary>
        /// <param name="folder"></param>
        private void SynchronizeFolder(IMAPSessionFolder folder)
        {
            SynchronizeFolder(folder, false);
        }

        /// <summary>
        /// Updates the internal cache by performing a full folder listing. Used in some operations that require streaming in real time the contents of a mailbox.
        /// Can optionally also fill the hash look up table.
        /// </summary>
        /// <param name="folder"></param>
        private void SynchronizeFolder(IMAPSessionFolder folder, bool fillHashLookupTable)
        {
            if (folder.NeedsSynchronization)
            {
                if (!folder.InternalFolder.Attributes.HasFlag(FolderAttributes.NoSelect)
                    && !folder.InternalFolder.Attributes.HasFlag(FolderAttributes.NonExistent))
                {
                    log.Write(LogEvent.MESSAGE, "Synchronizing folder listing {0}", folder.InternalFolder.FullName.Replace(folder.InternalFolder.DirectorySeparator, '/'));
                    SelectFolder(folder);
                    var summaries = folder.InternalFolder.Fetch(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.Envelope | MessageSummaryItems.Size);
                    UpdateCachedListing(folder, summaries);
                }
                folder.NeedsSynchronization = false;
            }

            if (fillHashLookupTable && !folder.IsHashLookupTableFilled)
            {
                MessageHash.FillLookupTable(folder.HashLookupTable, folder.MessagesList);
                folder.IsHashLookupTableFilled = true;
            }
        }

        private void SelectFolder(IMAPSessionFolder folderListing)
        {
            if (!folderListing.InternalFolder.IsOpen)
            {
                if (folderListing.InternalFolder.Open(FolderAccess.ReadWrite) != FolderAccess.ReadWrite)
                {
                    log.Write(LogEvent.FAILURE, "Cannot open folder '{0}' for ReadWrite.", folderListing.InternalFolder.FullName.Replace(folderListing.InternalFolder.DirectorySeparator, '/'));
                }
            }
        }

        /// <summary>
        /// Resolves a path into a <see cref="IMAPSessionFolder"/> object. Uses the already cached folders collection. If not found, returns <see langword="null"/>.<br />
        /// The paths must use the slash character '/' for path separators and there's nothing that solves having more of them in a row: if a path contains "//", it's up to the server to
        /// determine how to treat that.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private IMAPSessionFolder? GetCachedFolder(string path)
        {
            return GetCachedFolder(new ReadOnlySpan<string>(SplitPath(path, '\\')));
        }

        /// <summary>
        /// Shortcut method for resolving paths that are already split into components. Uses the already cached folders collection.
        /// </summary>
        /// <param name="pathComponents"></param>
        private IMAPSessionFolder? GetCachedFolder(ReadOnlySpan<string> pathComponents)
        {
            var lastFolder = root;
            for (int i = 0; i < pathComponents.Length; i++)
            {
                if (lastFolder.Subfolders.TryGetValue(pathComponents[i], out IMAPSessionFolder? newFolder))
                {
                    lastFolder = newFolder;
                }
                else
                {
                    return null;
                }
            }
            return lastFolder;
        }

        /// <summary>
        /// Shortcut method for resolving paths that are already split into components. Uses the already cached folders collection. If a folder does not exist in the path, it is
        /// created as a nonexisting cached folder with the intention of resolving it later.
        /// </summary>
        /// <param name="pathComponents"></param>
        private IMAPSessionFolder GetOrCreateFakeCachedFolder(ReadOnlySpan<string> pathComponents)
        {
            var lastFolder = root;
            for (int i = 0; i < pathComponents.Length; i++)
            {
                if (lastFolder.Subfolders.TryGetValue(pathComponents[i], out IMAPSessionFolder? newFolder))
                {
                    lastFolder = newFolder;
                }
                else
                {
                    // This is a critical issue (which should never happen under normal conditions). Unlikely, but it could be useful for debugging in case data
                    // gets corrupt or the server misbehaves.
                    var fullPathStr = string.Join("\\", pathComponents.Slice(0, i + 1).ToArray());
                    log.Write(LogEvent.WARNING, "Cannot find folder '{0}' on the server. Any operation on that folder will fail.", fullPathStr);
                    // We have the invariant that the handling classes will never ask for folder that does not exist, but it's actually impossible to ensure this
                    // in the engine's code. Still, we should not crash the program. There must be another thread checking if those folders exist, IMAP server
                    // responses are unpredictable.
                    lastFolder.Subfolders.Add(pathComponents[i], new IMAPSessionFolder() { InternalFolder = null!, NeedsSynchronization = false });
                    lastFolder = lastFolder.Subfolders[pathComponents[i]];
                }
            }
            return lastFolder;
        }

        // --------------------------------------------------------

        /// <summary>
        /// Updates the metadata for the cached folder. This method knows about structure cache change between full listings and if you updated multiple messages, it could
        /// eventually change a cached position in memory (which is less performant than simply patching values). For example, if a message is added, it only applies at the end
        /// of the collection, so this does not reorder the other messages. Internal cache cleanup and clearing takes O(n) time.<br />
        /// Since server IMAP UIDs are defined entirely by the server, we implement our custom path naming (the Name property). We use <see cref="MailKit.UniqueId.Id"/> as our unique
        /// name, and since they are monotically increasing by standard, then the hash table we get is very efficient (equal to a simple <see cref="Array"/>, technically).
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="messageSummaries"></param>
        private void UpdateCachedListing(IMAPSessionFolder folder, IEnumerable<IMessageSummary> messageSummaries)
        {
            if (folder.InternalFolder.UidValidity == folder.PreviousValidity || folder.PreviousValidity == uint.MaxValue)
            {
                // After data normalization, the message table and the list has the same values at all times. So we can parse it easily.
                folder.MessagesTable.Clear();
                folder.MessagesList.Clear();
                folder.IsHashLookupTableFilled = false;
                folder.HashLookupTable.Clear();
                foreach (var messageSummary in messageSummaries)
                {
                    var message = new IMAPSessionMessage(messageSummary);
                    folder.MessagesTable.Add(message.Name, message);
                    folder.MessagesList.Add(message);
                }
                // In this case, we did not create the hashlookup table, and it is a costly operation, so we lazily create it later if necessary.
            }
            else
            {
                // Edge case: the messages have been rearranged because the folderwide UIDvalidty changed (like in Mercury's FS). We are forced to recalculate all hash checksums
                //            someway. While we could recreate the FS directory hierarchy from zero, it could cause a performance penalty, so we instead reuse the cached info
                //            since we were already using MD5 for cache indexing.

                var folderReordered = new Dictionary<int, List<IMAPSessionMessage>>();
                // Index the previous listing by hash so the cached info of known messages can be reused.
                MessageHash.FillLookupTable(folderReordered, folder.MessagesList);

                folder.MessagesTable.Clear();
                folder.MessagesList.Clear();

                // The hash lookup table is outdated now, so it has to be recalculated later.
                folder.IsHashLookupTableFilled = false;
                folder.HashLookupTable.Clear();
                foreach (var summary in messageSummaries)
                {
                    var foundMsg = MessageHash.CustomTryGetValue(folderReordered, summary, out IMAPSessionMessage? messageFromCache);
                    if (foundMsg)
                    {
                        // This message already existed and we can reuse it without performing a FETCH against the server.
                        var message = new IMAPSessionMessage(summary, messageFromCache!);
                        folder.MessagesTable.Add(message.Name, message);
                        folder.MessagesList.Add(message);
                    }
                    else
                    {
                        // This message is new and we need to fetch it.
                        var message = new IMAPSessionMessage(summary);
                        folder.MessagesTable.Add(message.Name, message);
                        folder.MessagesList.Add(message);
                    }
                }
            }

            folder.NeedsSynchronization = false;
        }

        /// <summary>
        /// Splits the path using the specified path separator. This will automatically remove blank components (empty strings).
        /// </summary>
        private string[] SplitPath(string path, char separator)
        {
            return path.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Checks if the exception being thrown can cause a failure of the network-based IMAP connection in the MailKit library.
        /// (IOException, AuthenticationException)
        /// </summary>
        private bool DoesExceptionCauseDisconnect(Exception e)
        {
            return e is AuthenticationException || e is IOException;
        }

        private bool DoesExceptionContainDisconnectionMessage(Exception e)
        {
            return e.Message.Contains("disconnected") || e.Message.Contains("session timeout");
        }

        // --------------------------------------------------------

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    client.Dispose();
                }

                disposedValue = true;
            }

            base.Dispose(disposing);
        }
    }
}
