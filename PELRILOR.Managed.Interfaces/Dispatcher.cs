/*
 * Bridges calls from native code into managed plugin objects. A native caller passes a
 * DispatcherMethod selector and a pointer to an argument block. Invoke routes the call through a
 * switch to a handler that casts the block to its matching struct, reads the inputs, calls the
 * plugin factory, info, read or write object, and writes the outputs back. Plugin objects are
 * handed out as GCHandle pointers in Obj; later calls resolve them with GCHandle.FromIntPtr, and
 * the Destroy handlers dispose and free them. Loader_Initialize builds the factory list and must
 * come before any call that uses a plugin index; Loader_Finalize clears it.
 */
using System.Runtime;
using System.Runtime.InteropServices;

namespace PELRILOR.Managed.Interfaces
{
    // Natives are not supposed to rely upon the clr exceptions which we can not handle.
    // Therefore, we just catch them all here and handle the manually. If some exception still will
    // bubble up, the clr will terminate the process.
    public class Dispatcher
    {
        /// <summary>
        /// Factory types given at construction; nothing is created from them until
        /// Loader_Initialize instantiates each one.
        /// </summary>
        private readonly Type[] pluginFactoriesTypes;

        /// <summary>
        /// Set by Loader_Initialize and reset to null by Loader_Finalize, so Invoke only logs
        /// caught exceptions between those two calls.
        /// </summary>
        private Log? log;
        /// <summary>
        /// A factory's position in this list is the plugin id that native code passes back as
        /// Plugin in the Factory_* calls.
        /// </summary>
        private List<IPluginFactory> pluginFactories = new List<IPluginFactory>();

        /// <summary>
        /// Only stores the types; no factory exists and no logging happens until Loader_Initialize
        /// is dispatched.
        /// </summary>
        public Dispatcher(Type[] pluginFactoriesTypes)
        {
            this.pluginFactoriesTypes = pluginFactoriesTypes;
            // The log starts null because the native logger pointer only arrives with
            // Loader_Initialize.
            this.log = null;
        }

        /// <summary>
        /// Entry point for native calls; any managed exception is stopped here, so native code only
        /// ever sees Result 0 instead of an exception crossing the boundary.
        /// </summary>
        public unsafe void Invoke(DispatcherMethod method, IntPtr parameters)
        {
            // All the work runs inside the try, so a bad index, a failed cast or a plugin
            // exception in any handler lands in the catch below.
            try { InvokeUnguarded(method, parameters); }
            catch (Exception e)
            {
                // The failed call's real argument struct is unknown here, so the block is read as
                // Generic_Args just to reach its Result field.
                Generic_Args* target = (Generic_Args*)(parameters.ToPointer());
                // Result 0 tells the caller the handler did not complete; outputs it had already
                // written before the throw stay as they are.
                target->Result = 0;

                // Before Loader_Initialize or after Loader_Finalize there is no log, and the
                // exception is swallowed with only Result 0 as the trace.
                if (log != null)
                {
                    // The enum name identifies which dispatched method failed, for example
                    // "Factory_GetPluginInfo".
                    log.Write(LogEvent.FAILURE, "An uncaught exception during the dispatching of the method {0}.",
                        method.ToString());
                    // A second entry carries the exception itself, after the message naming the
                    // method.
                    log.Write(LogEvent.FAILURE, e);
                }
            }
        }

        /// <summary>
        /// Each case casts the same raw pointer to the struct its handler expects, so the selector
        /// and the block layout must match. A selector with no case does nothing and leaves Result
        /// as the caller set it.
        /// </summary>
        private unsafe void InvokeUnguarded(DispatcherMethod method, IntPtr parameters)
        {
            // Cases are grouped by the object they act on: loader state, factories, plugin info,
            // read objects and write objects.
            switch (method)
            {
                // Just Loader

                case DispatcherMethod.Loader_Initialize: Loader_Initialize((Loader_Initialize_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Loader_Finalize: Loader_Finalize((Loader_Finalize_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Loader_GetPluginsCount: Loader_GetPluginsCount((Loader_GetPluginsCount_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Loader_GetPlugins: Loader_GetPlugins((Loader_GetPlugins_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Loader_DoGC: Loader_DoGC((Loader_DoGC_Args*)parameters.ToPointer()); break;

                // Just IPluginFactory

                case DispatcherMethod.Factory_GetPluginInfo: Factory_GetPluginInfo((Factory_GetPluginInfo_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Factory_GetBackupDataRead: Factory_GetBackupDataRead((Factory_GetBackupDataRead_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Factory_GetBackupDataWrite: Factory_GetBackupDataWrite((Factory_GetBackupDataWrite_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Factory_DestroyPluginInfo: Factory_DestroyPluginInfo((Factory_DestroyPluginInfo_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Factory_DestroyBackupDataRead: Factory_DestroyBackupDataRead((Factory_DestroyBackupDataRead_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.Factory_DestroyBackupDataWrite: Factory_DestroyBackupDataWrite((Factory_DestroyBackupDataWrite_Args*)parameters.ToPointer()); break;


                // Just IPluginInfo

                case DispatcherMethod.PluginInfo_GetVersion: PluginInfo_GetVersion((PluginInfo_GetVersion_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_GetName: PluginInfo_GetName((PluginInfo_GetName_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_GetAuthParams: PluginInfo_GetAuthParams((PluginInfo_GetAuthParams_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_GetFeatures: PluginInfo_GetFeatures((PluginInfo_GetFeatures_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_GetFileSystemType: PluginInfo_GetFileSystemType((PluginInfo_GetFileSystemType_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_GetCategory: PluginInfo_GetCategory((PluginInfo_GetCategory_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_IsSeekFileSupported: PluginInfo_IsSeekFileSupported((PluginInfo_IsSeekFileSupported_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_IsMoveFileSupported: PluginInfo_IsMoveFileSupported((PluginInfo_IsMoveFileSupported_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.PluginInfo_IsConfigurable: PluginInfo_IsConfigurable((PluginInfo_IsConfigurable_Args*)parameters.ToPointer()); break;

                // Just IBackupDataRead

                case DispatcherMethod.IBackupDataRead_OpenFile: IBackupDataRead_OpenFile((IBackupDataRead_OpenFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_ReadFile: IBackupDataRead_ReadFile((IBackupDataRead_ReadFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_SeekFile: IBackupDataRead_SeekFile((IBackupDataRead_SeekFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_CloseFile: IBackupDataRead_CloseFile((IBackupDataRead_CloseFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_GetElementAttributes: IBackupDataRead_GetElementAttributes((IBackupDataRead_GetElementAttributes_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_GetListing: IBackupDataRead_GetListing((IBackupDataRead_GetListing_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_OnStop: IBackupDataRead_OnStop((IBackupDataRead_OnStop_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_GetDirectorySpaceInfo: IBackupDataRead_GetDirectorySpaceInfo((IBackupDataRead_GetDirectorySpaceInfo_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_NewReadBatch: IBackupDataRead_NewReadBatch((IBackupDataRead_NewReadBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_AddToReadBatch: IBackupDataRead_AddToReadBatch((IBackupDataRead_AddToReadBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_FlushReadBatch: IBackupDataRead_FlushReadBatch((IBackupDataRead_FlushReadBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_ReleaseReadBatch: IBackupDataRead_ReleaseReadBatch((IBackupDataRead_ReleaseReadBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataRead_EscapeIllegalSymbols: IBackupDataRead_EscapeIllegalSymbols((IBackupDataRead_EscapeIllegalSymbols_Args*)parameters.ToPointer()); break;

                // Just IBackupDataWrite

                case DispatcherMethod.IBackupDataWrite_WriteFile: IBackupDataWrite_WriteFile((IBackupDataWrite_WriteFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_SetElementAttributes: IBackupDataWrite_SetElementAttributes((IBackupDataWrite_SetElementAttributes_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_CreateFolder: IBackupDataWrite_CreateFolder((IBackupDataWrite_CreateFolder_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_DeleteFolder: IBackupDataWrite_DeleteFolder((IBackupDataWrite_DeleteFolder_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_DeleteFile: IBackupDataWrite_DeleteFile((IBackupDataWrite_DeleteFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_MoveFile: IBackupDataWrite_MoveFile((IBackupDataWrite_MoveFile_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_BeginTransaction: IBackupDataWrite_BeginTransaction((IBackupDataWrite_BeginTransaction_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_CommitTransaction: IBackupDataWrite_CommitTransaction((IBackupDataWrite_CommitTransaction_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_NewWriteBatch: IBackupDataWrite_NewWriteBatch((IBackupDataWrite_NewWriteBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_AddToWriteBatch: IBackupDataWrite_AddToWriteBatch((IBackupDataWrite_AddToWriteBatch_Args*)parameters.ToPointer()); break;
                case DispatcherMethod.IBackupDataWrite_ReleaseWriteBatch: IBackupDataWrite_ReleaseWriteBatch((IBackupDataWrite_ReleaseWriteBatch_Args*)parameters.ToPointer()); break;
            }
        }
        /// <summary>
        /// Sets up the dispatcher: wraps the native logger, then creates one factory instance per
        /// configured type.
        /// </summary>
        private unsafe void Loader_Initialize(Loader_Initialize_Args* args)
        {
            // The log is set before the factories are created, so a failure in a factory
            // constructor is already logged by Invoke.
            log = new Log(args->Logger);

            // Factories are appended to the existing list, so a second Initialize without Finalize
            // in between adds another instance of each type and shifts nothing already there.
            foreach (var item in pluginFactoriesTypes)
            {
                // Activator.CreateInstance needs a parameterless constructor; a type that is not
                // an IPluginFactory makes the cast throw, which Invoke reports as Result 0 with
                // any earlier factories still in the list.
                pluginFactories.Add((IPluginFactory)Activator.CreateInstance(item)!);
            }
            // Result 1 is written only after every factory was created.
            args->Result = 1;
        }
        /// <summary>
        /// Drops the factory list and the log without disposing anything; objects already handed
        /// out through GCHandles stay alive until their Destroy call frees them.
        /// </summary>
        private unsafe void Loader_Finalize(Loader_Finalize_Args* args)
        {
            // A fresh list, so Loader_GetPluginsCount reports 0 and any plugin index now fails
            // until the next Initialize.
            pluginFactories = new List<IPluginFactory>();
            log = null;
            args->Result = 1;
        }
        /// <summary>
        /// Native code uses this count to size the buffer it passes to Loader_GetPlugins.
        /// </summary>
        private unsafe void Loader_GetPluginsCount(Loader_GetPluginsCount_Args* args)
        {
            args->Count = pluginFactories.Count;
            args->Result = 1;
        }
        /// <summary>
        /// Plugin ids are just list positions, so the output is always 0, 1, ..., Count-1; with
        /// three factories the buffer receives 0, 1, 2.
        /// </summary>
        private unsafe void Loader_GetPlugins(Loader_GetPlugins_Args* args)
        {
            var result = new int[pluginFactories.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = i;
            }
            // Marshal.Copy writes Count ints to OutPlugins, so the native buffer must hold at
            // least the count returned by Loader_GetPluginsCount.
            Marshal.Copy(result, 0, args->OutPlugins, result.Length);
            args->Result = 1;
        }
        /// <summary>
        /// Creates a plugin info object from the factory at index Plugin and returns it to native
        /// code as an opaque handle.
        /// </summary>
        private unsafe void Factory_GetPluginInfo(Factory_GetPluginInfo_Args* args)
        {
            // An index outside the list throws ArgumentOutOfRangeException, which Invoke turns
            // into Result 0.
            IPluginInfo result = pluginFactories[args->Plugin].GetPluginInfo();

            // A Normal handle keeps the object reachable while only native code holds it, without
            // pinning it; it stays allocated until Factory_DestroyPluginInfo frees it.
            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Normal);
            // The handle's IntPtr form is the Obj value that every PluginInfo_* call passes back.
            args->Obj = GCHandle.ToIntPtr(handle);
            args->Result = 1;
        }
        private unsafe void Loader_DoGC(Loader_DoGC_Args* args)
        {
            // We need this to move out potentially uncollected references from TCM factories.
            // Otherwise, GC can be not enough good to collect 'em, delaying a DLL unload for
            // the entire uptime of the TCM.

            var old = GCSettings.LargeObjectHeapCompactionMode;
            // CompactOnce applies to the next blocking full collection only and then resets, which
            // is why it is set again before the second collection.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // A forced, blocking, compacting generation 2 collection covers every generation,
            // including the large object heap.
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

            // Waiting for finalizers between the two passes lets objects released by finalizers be
            // reclaimed in the second collection.
            GC.WaitForPendingFinalizers();

            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            // Puts back the caller's compaction mode so later ordinary collections behave as
            // before.
            GCSettings.LargeObjectHeapCompactionMode = old;
            args->Result = 1;
        }

        /// <summary>
        /// Creates a read object for one plugin, giving it its own Log and Link wrappers built from
        /// the pointers in this call rather than the dispatcher's log.
        /// </summary>
        private unsafe void Factory_GetBackupDataRead(Factory_GetBackupDataRead_Args* args)
        {
            var log = new Log(args->Log);
            var link = new Link(args->Link);
            // As with plugin info, a bad Plugin index throws and Invoke reports Result 0.
            var result = pluginFactories[args->Plugin].GetBackupDataRead(log, link);

            // The Normal handle keeps the read object alive until Factory_DestroyBackupDataRead;
            // every IBackupDataRead_* call locates it through Obj.
            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Normal);
            args->Obj = GCHandle.ToIntPtr(handle);
            args->Result = 1;
        }
        /// <summary>
        /// Mirror of Factory_GetBackupDataRead for write objects, used by the IBackupDataWrite_*
        /// calls and released by Factory_DestroyBackupDataWrite.
        /// </summary>
        private unsafe void Factory_GetBackupDataWrite(Factory_GetBackupDataWrite_Args* args)
        {
            var log = new Log(args->Log);
            var link = new Link(args->Link);
            var result = pluginFactories[args->Plugin].GetBackupDataWrite(log, link);

            GCHandle handle = GCHandle.Alloc(result, GCHandleType.Normal);
            args->Obj = GCHandle.ToIntPtr(handle);
            args->Result = 1;
        }
        /// <summary>
        /// Ends the life of a handle from Factory_GetPluginInfo: the object is disposed first, then
        /// the handle is freed so the GC may collect it.
        /// </summary>
        private unsafe void Factory_DestroyPluginInfo(Factory_DestroyPluginInfo_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            ((IPluginInfo)handle.Target!).Dispose();
            // After Free the Obj value is invalid; native code must not pass it to any further
            // call.
            handle.Free();

            args->Result = 1;
        }
        /// <summary>
        /// Counterpart of Factory_GetBackupDataRead: disposes the read object, then frees its
        /// handle, after which Obj must not be reused.
        /// </summary>
        private unsafe void Factory_DestroyBackupDataRead(Factory_DestroyBackupDataRead_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            ((IBackupDataRead)handle.Target!).Dispose();
            handle.Free();

            args->Result = 1;
        }
        /// <summary>
        /// Counterpart of Factory_GetBackupDataWrite, with the same dispose-then-free order.
        /// </summary>
        private unsafe void Factory_DestroyBackupDataWrite(Factory_DestroyBackupDataWrite_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            ((IBackupDataWrite)handle.Target!).Dispose();
            handle.Free();

            args->Result = 1;
        }
        /// <summary>
        /// Resolves Obj to the plugin info object and copies its version string into the native
        /// string Out.
        /// </summary>
        private unsafe void PluginInfo_GetVersion(PluginInfo_GetVersion_Args* args)
        {
            // Obj must be a live handle from Factory_GetPluginInfo; the cast throws if it refers
            // to another object type.
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetVersion();

            Native.String_Assign(args->Out, result);
            args->Result = 1;
        }
        /// <summary>
        /// Same path as PluginInfo_GetVersion, copying the plugin name into Out.
        /// </summary>
        private unsafe void PluginInfo_GetName(PluginInfo_GetName_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetName();

            Native.String_Assign(args->Out, result);
            args->Result = 1;
        }
        /// <summary>
        /// Copies the plugin's authentication parameters into native strings plus a native string
        /// list of ports.
        /// </summary>
        private unsafe void PluginInfo_GetAuthParams(PluginInfo_GetAuthParams_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetAuthParams();

            // A plugin without auth parameters yields Result 0 and leaves every output untouched,
            // the same code Invoke uses for an exception.
            if (!result.HasValue) { args->Result = 0;  return; }

            Native.String_Assign(args->ClientKey, result?.Key);
            Native.String_Assign(args->ClientSecret, result?.Secret);
            Native.String_Assign(args->AuthEndpoint, result?.AuthEndpoint);
            Native.String_Assign(args->TokenEndpoint, result?.TokenEndpoint);
            Native.String_Assign(args->Scope, result?.Scope);

            // Each port is appended in order to the native list, so that list grows by as many
            // entries as Ports holds.
            foreach (var port in result?.Ports!)
            {
                Native.StringList_Add(args->Ports, port);
            }

            args->Result = 1;
        }
        /// <summary>
        /// Booleans cross the boundary as ints, 1 for true and 0 for false.
        /// </summary>
        private unsafe void PluginInfo_GetFeatures(PluginInfo_GetFeatures_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetFeatures();

            args->SupportsReadBatching = result.SupportsReadBatching ? 1 : 0;
            args->SupportsWriteBatching = result.SupportsWriteBatching ? 1 : 0;

            args->Result = 1;
        }
        private unsafe void PluginInfo_GetFileSystemType(PluginInfo_GetFileSystemType_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetFileSystemType();

            // The enum value is passed as its raw number, so native code must use the same
            // numbering.
            args->FileSystemType = (uint)result;

            args->Result = 1;
        }
        private unsafe void PluginInfo_GetCategory(PluginInfo_GetCategory_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var result = ((IPluginInfo)handle.Target!).GetCategory();

            // As with the file system type, the category travels as its underlying integer.
            args->Category = (int)result;

            args->Result = 1;
        }
        /// <summary>
        /// Resolves Obj to the plugin info and reports the capability as 1 or 0 in Out;
        /// PluginInfo_IsMoveFileSupported and PluginInfo_IsConfigurable follow the same pattern.
        /// </summary>
        private unsafe void PluginInfo_IsSeekFileSupported(PluginInfo_IsSeekFileSupported_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IPluginInfo)handle.Target!;
            var result = plugin.IsSeekFileSupported();

            args->Out = result ? 1 : 0;
            args->Result = 1;
        }
        private unsafe void PluginInfo_IsMoveFileSupported(PluginInfo_IsMoveFileSupported_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IPluginInfo)handle.Target!;
            var result = plugin.IsMoveFileSupported();

            args->Out = result ? 1 : 0;
            args->Result = 1;
        }
        private unsafe void PluginInfo_IsConfigurable(PluginInfo_IsConfigurable_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IPluginInfo)handle.Target!;
            var result = plugin.IsConfigurable();

            args->Out = result ? 1 : 0;
            args->Result = 1;
        }
        /// <summary>
        /// Opens a path on the read object; Fh carries a file handle value in both directions.
        /// </summary>
        private unsafe void IBackupDataRead_OpenFile(IBackupDataRead_OpenFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            // The native path is read as a null-terminated UTF-16 string.
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            // The raw value is cast without checking, so a number outside FileAccessMode's named
            // members passes through unchanged.
            var mode = (FileAccessMode)args->Mode;
            // The incoming Fh is handed to the plugin by ref, and whatever it leaves there is
            // written back even when the call fails.
            uint fh = args->Fh;
            ErrorCode errorCode = plugin.OpenFile(strPath, mode, ref fh);

            // The plugin's ErrorCode travels in ErrorId, separate from Result, which only says the
            // dispatch completed.
            args->ErrorId = (int)errorCode;
            args->Fh = fh;
            args->Result = 1;
        }
        /// <summary>
        /// Reads into a native buffer without copying; Sz is the capacity going in and the byte
        /// count coming out.
        /// </summary>
        private unsafe void IBackupDataRead_ReadFile(IBackupDataRead_ReadFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            uint size = args->Sz;
            // The Span wraps Buf directly, so the plugin writes straight into native memory. A Sz
            // above int.MaxValue turns negative in the cast, the Span constructor throws, and
            // Invoke reports Result 0.
            ErrorCode errorCode = plugin.ReadFile(new Span<byte>(args->Buf.ToPointer(), (int)args->Sz), ref size, args->Fh);

            args->ErrorId = (int)errorCode;
            // For example, a 4096-byte buffer from which the plugin reads 1000 bytes comes back
            // with Sz 1000.
            args->Sz = size;
            args->Result = 1;
        }
        /// <summary>
        /// Moves the read position of the open file Fh to Offset and reports only an error code.
        /// </summary>
        private unsafe void IBackupDataRead_SeekFile(IBackupDataRead_SeekFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            ErrorCode errorCode = plugin.SeekFile(args->Fh, args->Offset);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Closes the file handle Fh previously returned by IBackupDataRead_OpenFile.
        /// </summary>
        private unsafe void IBackupDataRead_CloseFile(IBackupDataRead_CloseFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            ErrorCode errorCode = plugin.CloseFile(args->Fh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Fetches attributes for a path and flattens them into the argument struct as Has-flags
        /// plus values.
        /// </summary>
        private unsafe void IBackupDataRead_GetElementAttributes(IBackupDataRead_GetElementAttributes_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            FAttributes attributes = new FAttributes();
            ErrorCode errorCode = plugin.GetElementAttributes(strPath, ref attributes);

            // On failure no attribute field is touched; only ErrorId reports the outcome.
            if (errorCode.IsSuccess())
            {
                // Each optional value gets a 1/0 flag, and the value field is written only when
                // present, so an absent value leaves the field as the caller set it.
                args->HasCreationDate = attributes.CreationDate.HasValue ? 1 : 0;
                if (attributes.CreationDate.HasValue)
                    args->CreationDate = attributes.CreationDate.Value.ToUnixTimeSeconds();

                args->HasLastAccessDate = attributes.LastAccessDate.HasValue ? 1 : 0;
                if (attributes.LastAccessDate.HasValue)
                    args->LastAccessDate = attributes.LastAccessDate.Value.ToUnixTimeSeconds();

                args->HasLastModificationDate = attributes.LastModificationDate.HasValue ? 1 : 0;
                if (attributes.LastModificationDate.HasValue)
                    args->LastModificationDate = attributes.LastModificationDate.Value.ToUnixTimeSeconds();

                args->HasSize = attributes.Size.HasValue ? 1 : 0;
                if (attributes.Size.HasValue)
                    args->Size = attributes.Size.Value;

                // The type is always written on success, as the raw enum number.
                args->Type = (uint)attributes.Type;

                // Custom is copied only when non-empty, so a null or empty string leaves the
                // native Custom string unchanged.
                if (attributes.Custom != null && attributes.Custom.Length > 0)
                    Native.String_Assign(args->Custom, attributes.Custom);
            }

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Native code supplies the listing container; the plugin fills it through the FileList
        /// wrapper, and only the error code comes back here.
        /// </summary>
        private unsafe void IBackupDataRead_GetListing(IBackupDataRead_GetListing_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            FileList fileList = new FileList(args->Listing);
            ErrorCode errorCode = plugin.GetListing(strPath, fileList);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Passes a stop request to the read object; there is no error code, so Result 1 only means
        /// OnStop returned.
        /// </summary>
        private unsafe void IBackupDataRead_OnStop(IBackupDataRead_OnStop_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            plugin.OnStop();

            args->Result = 1;
        }
        /// <summary>
        /// Reports total and free space for a path; both outputs are written only on success.
        /// </summary>
        private unsafe void IBackupDataRead_GetDirectorySpaceInfo(IBackupDataRead_GetDirectorySpaceInfo_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ulong total, free;
            ErrorCode errorCode = plugin.GetDirectorySpaceInfo(strPath, out total, out free);

            if (errorCode.IsSuccess())
            {
                args->TotalSpace = total;
                args->FreeSpace = free;
            }
            args->ErrorId = (int)errorCode;

            args->Result = 1;
        }
        /// <summary>
        /// Asks the read object for a new batch handle, returned in Bh.
        /// </summary>
        private unsafe void IBackupDataRead_NewReadBatch(IBackupDataRead_NewReadBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;

            // The plugin starts from 0, and Bh is written back only on success, so a failed call
            // leaves the caller's Bh unchanged.
            var bh = 0u;
            ErrorCode errorCode = plugin.NewReadBatch(ref bh);
            if (errorCode.IsSuccess())
            {
                args->Bh = bh;
            }

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Adds a path to the read batch Bh obtained from IBackupDataRead_NewReadBatch.
        /// </summary>
        private unsafe void IBackupDataRead_AddToReadBatch(IBackupDataRead_AddToReadBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ErrorCode errorCode = plugin.AddToReadBatch(strPath, args->Bh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// FlushReadBatch and ReleaseReadBatch take the same Bh; the plugin defines what each does
        /// with it.
        /// </summary>
        private unsafe void IBackupDataRead_FlushReadBatch(IBackupDataRead_FlushReadBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            ErrorCode errorCode = plugin.FlushReadBatch(args->Bh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        private unsafe void IBackupDataRead_ReleaseReadBatch(IBackupDataRead_ReleaseReadBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            ErrorCode errorCode = plugin.ReleaseReadBatch(args->Bh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Runs the path through the plugin's escaping and copies the returned string into the
        /// native string Out.
        /// </summary>
        private unsafe void IBackupDataRead_EscapeIllegalSymbols(IBackupDataRead_EscapeIllegalSymbols_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataRead)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            // The null-forgiving operator only silences the compiler; a null path still reaches
            // the plugin.
            string result = plugin.EscapeIllegalSymbols(strPath!);

            Native.String_Assign(args->Out, result);
            args->Result = 1;
        }
        /// <summary>
        /// Write counterpart of IBackupDataRead_ReadFile: the plugin reads from a ReadOnlySpan over
        /// the native buffer, and Sz comes back as the count it reports.
        /// </summary>
        private unsafe void IBackupDataWrite_WriteFile(IBackupDataWrite_WriteFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var size = args->Sz;
            // As in ReadFile, a Sz above int.MaxValue makes the Span constructor throw, and Invoke
            // reports Result 0.
            ErrorCode errorCode = plugin.WriteFile(new ReadOnlySpan<byte>(args->Buf.ToPointer(), (int)args->Sz), ref size, args->Fh);

            args->ErrorId = (int)errorCode;
            args->Sz = size;
            args->Result = 1;
        }
        /// <summary>
        /// Rebuilds an FAttributes from the flat native fields, the reverse of
        /// IBackupDataRead_GetElementAttributes, and hands it to the write object.
        /// </summary>
        private unsafe void IBackupDataWrite_SetElementAttributes(IBackupDataWrite_SetElementAttributes_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);

            FAttributes attrs = new FAttributes();
            // Any Has-flag above zero means the value is present; zero or below leaves the
            // property unset.
            if (args->HasCreationDate > 0)
                attrs.CreationDate = DateTimeOffset.FromUnixTimeSeconds(args->CreationDate);

            if (args->HasLastAccessDate > 0)
                attrs.LastAccessDate = DateTimeOffset.FromUnixTimeSeconds(args->LastAccessDate);

            if (args->HasLastModificationDate > 0)
                attrs.LastModificationDate = DateTimeOffset.FromUnixTimeSeconds(args->LastModificationDate);

            if (args->HasSize > 0)
                attrs.Size = args->Size;

            // Type is always set, cast from the raw number without a range check.
            attrs.Type = (FileType)args->Type;

            // A null custom pointer leaves Custom unset rather than empty.
            if (args->custom != IntPtr.Zero)
                attrs.Custom = Marshal.PtrToStringUni(args->custom);

            ErrorCode errorCode = plugin.SetElementAttributes(strPath, attrs);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Creates a folder for the path, returning only the error code; DeleteFolder and
        /// DeleteFile below follow the same shape.
        /// </summary>
        private unsafe void IBackupDataWrite_CreateFolder(IBackupDataWrite_CreateFolder_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ErrorCode errorCode = plugin.CreateFolder(strPath!);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        private unsafe void IBackupDataWrite_DeleteFolder(IBackupDataWrite_DeleteFolder_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ErrorCode errorCode = plugin.DeleteFolder(strPath!);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        private unsafe void IBackupDataWrite_DeleteFile(IBackupDataWrite_DeleteFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ErrorCode errorCode = plugin.DeleteFile(strPath!);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Both paths are read from native UTF-16 strings before the plugin moves the file.
        /// </summary>
        private unsafe void IBackupDataWrite_MoveFile(IBackupDataWrite_MoveFile_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPathFrom = Marshal.PtrToStringUni(args->StrPathFrom);
            var strPathTo = Marshal.PtrToStringUni(args->StrPathTo);
            ErrorCode errorCode = plugin.MoveFile(strPathFrom!, strPathTo!);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// BeginTransaction and CommitTransaction carry no arguments beyond Obj and return only an
        /// error code.
        /// </summary>
        private unsafe void IBackupDataWrite_BeginTransaction(IBackupDataWrite_BeginTransaction_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            ErrorCode errorCode = plugin.BeginTransaction();

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        private unsafe void IBackupDataWrite_CommitTransaction(IBackupDataWrite_CommitTransaction_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            ErrorCode errorCode = plugin.CommitTransaction();

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Like IBackupDataRead_NewReadBatch, Bh is written back only when the plugin reports
        /// success.
        /// </summary>
        private unsafe void IBackupDataWrite_NewWriteBatch(IBackupDataWrite_NewWriteBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var bh = 0u;
            ErrorCode errorCode = plugin.NewWriteBatch(ref bh);

            if (errorCode.IsSuccess())
            {
                args->Bh = bh;
            }

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Adds a path to the write batch Bh from IBackupDataWrite_NewWriteBatch.
        /// </summary>
        private unsafe void IBackupDataWrite_AddToWriteBatch(IBackupDataWrite_AddToWriteBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            var strPath = Marshal.PtrToStringUni(args->StrPath);
            ErrorCode errorCode = plugin.AddToWriteBatch(strPath!, args->Bh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
        /// <summary>
        /// Releases the write batch Bh; the handle should not be used in later AddToWriteBatch
        /// calls.
        /// </summary>
        private unsafe void IBackupDataWrite_ReleaseWriteBatch(IBackupDataWrite_ReleaseWriteBatch_Args* args)
        {
            var handle = GCHandle.FromIntPtr(args->Obj);
            var plugin = (IBackupDataWrite)handle.Target!;
            ErrorCode errorCode = plugin.ReleaseWriteBatch(args->Bh);

            args->ErrorId = (int)errorCode;
            args->Result = 1;
        }
    }
}
