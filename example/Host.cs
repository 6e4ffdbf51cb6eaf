/*
 * Runs the plug-in entry in-process and plays the native host's part. Every call fills an
 * unmanaged args block and hands its address to PluginEntry.Invoke through a function pointer.
 * Host starts the loader and learns the plug-in indexes, describes a plug-in on request, and shuts
 * the loader down on Dispose. Session makes one reader or writer object on a Link opened from a
 * settings file, drives listings, attributes, chunked reads and writes, and read batches through
 * it, then destroys the object before freeing the Link. HBLib supplies the native lists and Link
 * those calls fill.
 */
using System.Runtime.InteropServices;
using PELRILOR.Managed.Interfaces;
using PELRILOR.Plugins.Imap;

namespace PELRILOR.Example
{
    // The calls of the HBLib stand-in that the host itself needs, beside those of Native.cs.
    internal static partial class HBLib
    {
        private const string Library = "HBLib";

        /// <summary>
        /// Strings go to the library as UTF-16, the same encoding the list getters below are read
        /// back with through PtrToStringUni.
        /// </summary>
        [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf16)]
        public static partial nint Link_Open(string path);

        [LibraryImport(Library)]
        public static partial void Link_Free(nint link);

        [LibraryImport(Library)]
        public static partial nint FileList_New();

        [LibraryImport(Library)]
        public static partial int FileList_Count(nint list);

        /// <summary>
        /// The name and attribute pointers point into the list itself, so they are read before
        /// FileList_Free and not kept after it.
        /// </summary>
        [LibraryImport(Library)]
        public static partial nint FileList_Name(nint list, int index);

        [LibraryImport(Library)]
        public static partial nint FileList_Attributes(nint list, int index);

        [LibraryImport(Library)]
        public static partial void FileList_Free(nint list);

        [LibraryImport(Library)]
        public static partial nint StringList_New();

        [LibraryImport(Library)]
        public static partial int StringList_Count(nint list);

        [LibraryImport(Library)]
        public static partial nint StringList_Get(nint list, int index);

        [LibraryImport(Library)]
        public static partial void StringList_Free(nint list);
    }

    /// <summary>
    /// Index is the plug-in index passed to Describe. The four auth strings are null when the
    /// plug-in gives no auth params, while Ports is always an array and can be empty.
    /// </summary>
    internal record PluginDescription(int Index, string Name, string Version, PluginCategory Category, FileSystemType FileSystemType,
        bool ReadBatching, bool WriteBatching, bool SeekFile, bool MoveFile, bool Configurable,
        string? AuthKey, string? AuthEndpoint, string? TokenEndpoint, string? Scope, string[] Ports);

    // Does the native host's part: loads the plug-ins through the entry's Invoke and fills the args blocks.
    internal sealed unsafe class Host : IDisposable
    {
        /// <summary>
        /// A method marked UnmanagedCallersOnly cannot be called from managed code directly. Taking
        /// its address gives a function pointer, so every call goes in the way a native caller's
        /// would.
        /// </summary>
        private static readonly delegate* unmanaged<int, nint, void> invoke = &PluginEntry.Invoke;

        /// <summary>
        /// Filled by the plug-in in the constructor. These indexes are what Describe and Session
        /// take as their plugin argument.
        /// </summary>
        public int[] Plugins { get; }

        public Host()
        {
            var init = new Loader_Initialize_Args();
            // Initialize has to come first, because the count and list calls below rely on a
            // started loader.
            Must(DispatcherMethod.Loader_Initialize, ref init);

            var count = new Loader_GetPluginsCount_Args();
            Must(DispatcherMethod.Loader_GetPluginsCount, ref count);

            // The array is sized from the count first, then pinned so the plug-in can write
            // exactly Count ints through OutPlugins while the fixed block holds it in place.
            Plugins = new int[count.Count];
            fixed (int* plugins = Plugins)
            {
                var list = new Loader_GetPlugins_Args { OutPlugins = (nint)plugins };
                Must(DispatcherMethod.Loader_GetPlugins, ref list);
            }
        }

        // Hands one args block to the plug-in; false when the dispatcher could not take the call.
        public static bool Call<T>(DispatcherMethod method, ref T args) where T : unmanaged
        {
            // Pinning keeps the block's address valid while the plug-in writes results into it
            // during invoke.
            fixed (T* block = &args)
            {
                invoke((int)method, (nint)block);
                // The first int of each args block is read back as the dispatcher's answer, so a
                // nonzero value there means the call was taken.
                return *(int*)block != 0;
            }
        }

        /// <summary>
        /// Turns a refused call into an exception. A plug-in error that the call reports in its
        /// ErrorId still returns normally, and callers check it themselves.
        /// </summary>
        public static void Must<T>(DispatcherMethod method, ref T args) where T : unmanaged
        {
            if (!Call(method, ref args))
                throw new InvalidOperationException($"The plug-in did not take the call {method}.");
        }

        public PluginDescription Describe(int plugin)
        {
            // The info object made here is owned by the host until Factory_DestroyPluginInfo in
            // the finally block releases it.
            var info = new Factory_GetPluginInfo_Args { Plugin = plugin };
            Must(DispatcherMethod.Factory_GetPluginInfo, ref info);
            nint obj = info.Obj;

            var name = new PluginInfo_GetName_Args { Obj = obj };
            var version = new PluginInfo_GetVersion_Args { Obj = obj };
            var category = new PluginInfo_GetCategory_Args { Obj = obj };
            var fileSystem = new PluginInfo_GetFileSystemType_Args { Obj = obj };
            var features = new PluginInfo_GetFeatures_Args { Obj = obj };
            var seek = new PluginInfo_IsSeekFileSupported_Args { Obj = obj };
            var move = new PluginInfo_IsMoveFileSupported_Args { Obj = obj };
            var configurable = new PluginInfo_IsConfigurable_Args { Obj = obj };
            // Each output string and the port list is allocated by the host for the plug-in to
            // fill. That is why each one is freed below whether or not the calls succeed.
            var auth = new PluginInfo_GetAuthParams_Args
            {
                Obj = obj,
                ClientKey = Native.String_Alloc(""),
                ClientSecret = Native.String_Alloc(""),
                AuthEndpoint = Native.String_Alloc(""),
                TokenEndpoint = Native.String_Alloc(""),
                Scope = Native.String_Alloc(""),
                Ports = HBLib.StringList_New(),
            };
            name.Out = Native.String_Alloc("");
            version.Out = Native.String_Alloc("");
            try
            {
                Must(DispatcherMethod.PluginInfo_GetName, ref name);
                Must(DispatcherMethod.PluginInfo_GetVersion, ref version);
                Must(DispatcherMethod.PluginInfo_GetCategory, ref category);
                Must(DispatcherMethod.PluginInfo_GetFileSystemType, ref fileSystem);
                Must(DispatcherMethod.PluginInfo_GetFeatures, ref features);
                Must(DispatcherMethod.PluginInfo_IsSeekFileSupported, ref seek);
                Must(DispatcherMethod.PluginInfo_IsMoveFileSupported, ref move);
                Must(DispatcherMethod.PluginInfo_IsConfigurable, ref configurable);
                // GetAuthParams answers no result where the plug-in has none.
                bool hasAuth = Call(DispatcherMethod.PluginInfo_GetAuthParams, ref auth);

                // Ports are read whether or not GetAuthParams took the call. A list the plug-in
                // left untouched yields an empty array.
                var ports = new string[HBLib.StringList_Count(auth.Ports)];
                for (int i = 0; i < ports.Length; i++)
                    ports[i] = Marshal.PtrToStringUni(HBLib.StringList_Get(auth.Ports, i))!;

                return new PluginDescription(plugin, Text(name.Out), Text(version.Out), (PluginCategory)category.Category,
                    (FileSystemType)fileSystem.FileSystemType, features.SupportsReadBatching != 0, features.SupportsWriteBatching != 0,
                    seek.Out != 0, move.Out != 0, configurable.Out != 0,
                    hasAuth ? Text(auth.ClientKey) : null, hasAuth ? Text(auth.AuthEndpoint) : null,
                    hasAuth ? Text(auth.TokenEndpoint) : null, hasAuth ? Text(auth.Scope) : null, ports);
            }
            finally
            {
                // Runs even when a Must above throws, so the native strings, the port list and the
                // info object are released on every path. The info object is destroyed last.
                foreach (var s in new[] { name.Out, version.Out, auth.ClientKey, auth.ClientSecret, auth.AuthEndpoint, auth.TokenEndpoint, auth.Scope })
                    Native.String_Free(s);
                HBLib.StringList_Free(auth.Ports);
                var destroy = new Factory_DestroyPluginInfo_Args { Plugin = plugin, Obj = obj };
                Must(DispatcherMethod.Factory_DestroyPluginInfo, ref destroy);
            }
        }

        /// <summary>
        /// Reads the UTF-16 text held by a native string object.
        /// </summary>
        private static string Text(nint nativeString) => Marshal.PtrToStringUni(Native.String_CStr(nativeString))!;

        public void Dispose()
        {
            // DoGC is called before Finalize, and the loader is finalized last of all.
            var gc = new Loader_DoGC_Args();
            Must(DispatcherMethod.Loader_DoGC, ref gc);
            var finalize = new Loader_Finalize_Args();
            Must(DispatcherMethod.Loader_Finalize, ref finalize);
        }
    }

    // One IBackupDataRead or IBackupDataWrite of a plug-in, on a Link opened on a settings file.
    internal sealed unsafe class Session : IDisposable
    {
        /// <summary>
        /// 64 KiB, the most bytes asked for or handed over in one read or write call.
        /// </summary>
        private const int ChunkSize = 64 * 1024;

        /// <summary>
        /// Kept so Dispose can pass the same plug-in index to the matching destroy call.
        /// </summary>
        private readonly int plugin;
        private readonly bool write;
        private readonly nint link;

        public nint Obj { get; }

        /// <summary>
        /// The Link stays open for the object's whole life, since the factory is given it here. The
        /// write flag picks which factory pair makes and later destroys the object.
        /// </summary>
        public Session(int plugin, string settingsFile, bool write)
        {
            this.plugin = plugin;
            this.write = write;
            link = HBLib.Link_Open(settingsFile);
            if (write)
            {
                var args = new Factory_GetBackupDataWrite_Args { Plugin = plugin, Link = link };
                Host.Must(DispatcherMethod.Factory_GetBackupDataWrite, ref args);
                Obj = args.Obj;
            }
            else
            {
                var args = new Factory_GetBackupDataRead_Args { Plugin = plugin, Link = link };
                Host.Must(DispatcherMethod.Factory_GetBackupDataRead, ref args);
                Obj = args.Obj;
            }
        }

        public ErrorCode List(string path, List<(string Name, FAttributes Attributes)> entries)
        {
            // The host owns this list. The plug-in fills it, and the finally block frees it on the
            // early error return as well.
            nint list = HBLib.FileList_New();
            try
            {
                fixed (char* strPath = path)
                {
                    var args = new IBackupDataRead_GetListing_Args { Obj = Obj, StrPath = (nint)strPath, Listing = list };
                    Host.Must(DispatcherMethod.IBackupDataRead_GetListing, ref args);
                    if (args.ErrorId != 0) return (ErrorCode)args.ErrorId;
                }
                for (int i = 0; i < HBLib.FileList_Count(list); i++)
                {
                    // Each Has flag says whether its value is set. For example, HasSize 0 gives a
                    // null Size whatever Size holds. Dates are Unix seconds, so CreationDate 0
                    // with HasCreationDate 1 becomes 1970-01-01 00:00 UTC.
                    var a = (FileList.FileAttributesWrapper*)HBLib.FileList_Attributes(list, i);
                    entries.Add((Marshal.PtrToStringUni(HBLib.FileList_Name(list, i))!, new FAttributes
                    {
                        CreationDate = a->HasCreationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(a->CreationDate) : null,
                        LastModificationDate = a->HasLastModificationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(a->LastModificationDate) : null,
                        Size = a->HasSize != 0 ? a->Size : null,
                        Type = (FileType)a->Type,
                    }));
                }
                return ErrorCode.SUCCESS;
            }
            finally
            {
                HBLib.FileList_Free(list);
            }
        }

        public ErrorCode Attributes(string path, out FAttributes attributes)
        {
            fixed (char* strPath = path)
            {
                var args = new IBackupDataRead_GetElementAttributes_Args { Obj = Obj, StrPath = (nint)strPath };
                Host.Must(DispatcherMethod.IBackupDataRead_GetElementAttributes, ref args);
                // attributes is filled even when ErrorId is not SUCCESS, so callers look at the
                // returned code before trusting it.
                attributes = new FAttributes
                {
                    CreationDate = args.HasCreationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(args.CreationDate) : null,
                    LastModificationDate = args.HasLastModificationDate != 0 ? DateTimeOffset.FromUnixTimeSeconds(args.LastModificationDate) : null,
                    Size = args.HasSize != 0 ? args.Size : null,
                    Type = (FileType)args.Type,
                };
                return (ErrorCode)args.ErrorId;
            }
        }

        public ErrorCode Get(string path, Stream output)
        {
            // Open's result is returned without a Close when opening fails, since there is then no
            // handle to close.
            var result = Open(path, FileAccessMode.Read, out uint fh);
            if (result != ErrorCode.SUCCESS) return result;

            var buffer = new byte[ChunkSize];
            fixed (byte* buf = buffer)
            {
                while (true)
                {
                    // The plug-in sets Sz to the number of bytes it actually read, and only that
                    // many are written out.
                    var read = new IBackupDataRead_ReadFile_Args { Obj = Obj, Buf = (nint)buf, Sz = ChunkSize, Fh = fh };
                    Host.Must(DispatcherMethod.IBackupDataRead_ReadFile, ref read);
                    result = (ErrorCode)read.ErrorId;
                    // Reading goes on until the plug-in answers anything other than SUCCESS.
                    // HANDLE_EOF is the normal end of the file.
                    if (result != ErrorCode.SUCCESS) break;
                    output.Write(buffer, 0, (int)read.Sz);
                }
            }
            var closed = Close(fh);
            // At end of file the Close result decides the outcome. Any other stop reports the
            // read's error, and Close's answer is then dropped.
            return result == ErrorCode.HANDLE_EOF ? closed : result;
        }

        public ErrorCode Batch(string outFolder, string[] paths)
        {
            var batch = new IBackupDataRead_NewReadBatch_Args { Obj = Obj };
            Host.Must(DispatcherMethod.IBackupDataRead_NewReadBatch, ref batch);
            // Returning before the try means ReleaseReadBatch runs only for a batch that was
            // actually made.
            if (batch.ErrorId != 0) return (ErrorCode)batch.ErrorId;
            try
            {
                foreach (var path in paths)
                {
                    fixed (char* strPath = path)
                    {
                        var add = new IBackupDataRead_AddToReadBatch_Args { Obj = Obj, StrPath = (nint)strPath, Bh = batch.Bh };
                        Host.Must(DispatcherMethod.IBackupDataRead_AddToReadBatch, ref add);
                        if (add.ErrorId != 0) return (ErrorCode)add.ErrorId;
                    }
                }

                // All paths are added before the single flush. Only after the flush are they read
                // back one by one with Get, using the batch handle Bh.
                var flush = new IBackupDataRead_FlushReadBatch_Args { Obj = Obj, Bh = batch.Bh };
                Host.Must(DispatcherMethod.IBackupDataRead_FlushReadBatch, ref flush);
                if (flush.ErrorId != 0) return (ErrorCode)flush.ErrorId;

                foreach (var path in paths)
                {
                    // Each file is named after the last '\' part of its path, so A\B\c.eml becomes
                    // c.eml. Two paths ending in the same name write to the same file, and the
                    // later one replaces the earlier.
                    using var file = File.Create(Path.Combine(outFolder, path.Split('\\').Last()));
                    var result = Get(path, file);
                    if (result != ErrorCode.SUCCESS) return result;
                }
                return ErrorCode.SUCCESS;
            }
            finally
            {
                var release = new IBackupDataRead_ReleaseReadBatch_Args { Obj = Obj, Bh = batch.Bh };
                Host.Must(DispatcherMethod.IBackupDataRead_ReleaseReadBatch, ref release);
            }
        }

        public ErrorCode Put(string path, Stream input)
        {
            var result = Open(path, FileAccessMode.Write, out uint fh);
            if (result != ErrorCode.SUCCESS) return result;

            var buffer = new byte[ChunkSize];
            int n;
            // Reading stops at the first failed write or when the input runs out. An empty input
            // opens and closes the file without writing. A 100000-byte stream that fills each read
            // is sent as 65536 and then 34464 bytes.
            while (result == ErrorCode.SUCCESS && (n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The buffer is pinned only for each write call and unpinned between reads of the
                // input.
                fixed (byte* buf = buffer)
                {
                    var args = new IBackupDataWrite_WriteFile_Args { Obj = Obj, Buf = (nint)buf, Sz = (uint)n, Fh = fh };
                    Host.Must(DispatcherMethod.IBackupDataWrite_WriteFile, ref args);
                    result = (ErrorCode)args.ErrorId;
                }
            }
            var closed = Close(fh);
            // When every write succeeded, Close's answer is returned. Otherwise the first failing
            // write's code is returned.
            return result == ErrorCode.SUCCESS ? closed : result;
        }

        public ErrorCode Mkdir(string path)
        {
            fixed (char* strPath = path)
            {
                var args = new IBackupDataWrite_CreateFolder_Args { Obj = Obj, StrPath = (nint)strPath };
                Host.Must(DispatcherMethod.IBackupDataWrite_CreateFolder, ref args);
                return (ErrorCode)args.ErrorId;
            }
        }

        private ErrorCode Open(string path, FileAccessMode mode, out uint fh)
        {
            fixed (char* strPath = path)
            {
                var args = new IBackupDataRead_OpenFile_Args { Obj = Obj, StrPath = (nint)strPath, Mode = (int)mode };
                Host.Must(DispatcherMethod.IBackupDataRead_OpenFile, ref args);
                // fh is only a usable handle when the returned code is SUCCESS.
                fh = args.Fh;
                return (ErrorCode)args.ErrorId;
            }
        }

        private ErrorCode Close(uint fh)
        {
            var args = new IBackupDataRead_CloseFile_Args { Obj = Obj, Fh = fh };
            Host.Must(DispatcherMethod.IBackupDataRead_CloseFile, ref args);
            return (ErrorCode)args.ErrorId;
        }

        public void Dispose()
        {
            if (write)
            {
                var args = new Factory_DestroyBackupDataWrite_Args { Plugin = plugin, Obj = Obj };
                Host.Must(DispatcherMethod.Factory_DestroyBackupDataWrite, ref args);
            }
            else
            {
                var args = new Factory_DestroyBackupDataRead_Args { Plugin = plugin, Obj = Obj };
                Host.Must(DispatcherMethod.Factory_DestroyBackupDataRead, ref args);
            }
            // The Link is freed after the object made on it has been destroyed.
            HBLib.Link_Free(link);
        }
    }
}
