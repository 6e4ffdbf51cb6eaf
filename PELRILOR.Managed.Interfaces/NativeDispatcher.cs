/*
 * Defines the enums used across the plugin boundary and, for each of the 44 DispatcherMethod
 * entries, a matching *_Args struct that holds one call's inputs and result slots as ints, uints,
 * longs and pointer-sized nint fields. Every *_Args struct begins with an int Result, and the
 * PluginInfo_* and IBackupData* structs follow it with an nint Obj. Structs use sequential layout
 * by default, so field order and types fix each struct's memory offsets, and reordering a field
 * moves every offset after it. Values a call yields, such as Count, TotalSpace or an Is*Supported
 * Out, have their own slots beside the inputs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace PELRILOR.Managed.Interfaces
{
    /// <summary>
    /// Read is 0 and Write is 1. An int field such as OpenFile's Mode can hold these only by
    /// number, so the member order must stay as it is.
    /// </summary>
    public enum FileAccessMode
    {
        Read = 0,
        Write
    }

    /// <summary>
    /// Values run from SUCCESS = 0 to STOPPED = 9 in declaration order. Inserting a member shifts
    /// every later value, so new codes belong at the end. PluginException falls back to FAILED,
    /// which is 1.
    /// </summary>
    public enum ErrorCode
    {
        SUCCESS = 0,
        FAILED,
        CRITICAL,
        PATH_NOT_FOUND,
        ACCESS_DENIED,
        HANDLE_EOF,
        NOT_SUPPORTED,
        DISK_FULL,
        SESSION_LIMIT,
        STOPPED
    }

    /// <summary>
    /// These are bit flags combined with |: Hidden | Directory is 0x12. Bits 0x200 and 0x400 are
    /// unassigned between Temporary and Compressed. The uint base type matches the uint Type field
    /// of the element-attribute structs.
    /// </summary>
    [Flags]
    public enum FileType : uint
    {
        // Attributes
        Readonly = 0x00000001,
        Hidden = 0x00000002,
        System = 0x00000004,
        Extern = 0x00000008,
        Directory = 0x00000010,
        Archive = 0x00000020,
        Device = 0x00000040,
        Normal = 0x00000080,
        Temporary = 0x00000100,
        Compressed = 0x00000800,
    }

    /// <summary>
    /// These also combine, so a file system that is both source and destination is Source |
    /// Destination = 3. The uint base type matches
    /// PluginInfo_GetFileSystemType_Args.FileSystemType.
    /// </summary>
    [Flags]
    public enum FileSystemType : uint
    {
        Source = 0x00000001,
        Destination = 0x00000002,
        Backup = 0x00000004,
        Depricated = 0x00000008,
    }
    /// <summary>
    /// Values are numbered from LocalNetwork = 0 to UserFolder = 8. PluginInfo_GetCategory_Args
    /// holds a category as a plain int.
    /// </summary>
    public enum PluginCategory
    {
        LocalNetwork = 0,
        FTP,
        EMail,
        Database,
        Cloud,
        DiskClone,
        VirtualMachine,
        Other,
        UserFolder
    }

    /// <summary>
    /// Values run from MESSAGE = 0 to SESSION_END = 5 in declaration order.
    /// </summary>
    public enum LogEvent
    {
        MESSAGE = 0,
        WARNING,
        FAILURE,
        VERBOSE,
        SESSION_START,
        SESSION_END
    }

    /// <summary>
    /// Each member's value is its position: Loader_Initialize = 0, Factory_GetPluginInfo = 5,
    /// IBackupDataRead_OpenFile = 20, IBackupDataWrite_WriteFile = 33, and the last one,
    /// IBackupDataWrite_ReleaseWriteBatch, is 43. Adding or removing an entry anywhere but the end
    /// renumbers everything after it. Each entry has a struct below named after it with an _Args
    /// suffix.
    /// </summary>
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "We use native all caps for enums.")]
    public enum DispatcherMethod : int
    {
        Loader_Initialize = 0,
        Loader_Finalize,
        Loader_GetPluginsCount,
        Loader_GetPlugins,
        Loader_DoGC,
        Factory_GetPluginInfo,
        Factory_GetBackupDataRead,
        Factory_GetBackupDataWrite,
        Factory_DestroyPluginInfo,
        Factory_DestroyBackupDataRead,
        Factory_DestroyBackupDataWrite,
        PluginInfo_GetVersion,
        PluginInfo_GetName,
        PluginInfo_GetAuthParams,
        PluginInfo_GetFeatures,
        PluginInfo_GetFileSystemType,
        PluginInfo_GetCategory,
        PluginInfo_IsSeekFileSupported,
        PluginInfo_IsMoveFileSupported,
        PluginInfo_IsConfigurable,
        IBackupDataRead_OpenFile,
        IBackupDataRead_ReadFile,
        IBackupDataRead_SeekFile,
        IBackupDataRead_CloseFile,
        IBackupDataRead_GetElementAttributes,
        IBackupDataRead_GetListing,
        IBackupDataRead_OnStop,
        IBackupDataRead_GetDirectorySpaceInfo,
        IBackupDataRead_NewReadBatch,
        IBackupDataRead_AddToReadBatch,
        IBackupDataRead_FlushReadBatch,
        IBackupDataRead_ReleaseReadBatch,
        IBackupDataRead_EscapeIllegalSymbols,
        IBackupDataWrite_WriteFile,
        IBackupDataWrite_SetElementAttributes,
        IBackupDataWrite_CreateFolder,
        IBackupDataWrite_DeleteFolder,
        IBackupDataWrite_DeleteFile,
        IBackupDataWrite_MoveFile,
        IBackupDataWrite_BeginTransaction,
        IBackupDataWrite_CommitTransaction,
        IBackupDataWrite_NewWriteBatch,
        IBackupDataWrite_AddToWriteBatch,
        IBackupDataWrite_ReleaseWriteBatch,
    }

    /// <summary>
    /// Holds only the int Result that every *_Args struct starts with, so its one field sits at
    /// offset 0, exactly where Result sits in each of them.
    /// </summary>
    internal struct Generic_Args
    {
        public int Result;
    }

    internal struct Loader_Initialize_Args
    {
        public int Result;
        public nint Logger;
    };

    internal struct Loader_Finalize_Args
    {
        public int Result;
    }

    internal struct Loader_GetPluginsCount_Args
    {
        public int Result;
        public int Count;
    };

    internal struct Loader_GetPlugins_Args
    {
        public int Result;
        public nint OutPlugins;
    };

    internal struct Loader_DoGC_Args
    {
        public int Result;
    };

    /// <summary>
    /// In a 64-bit process Result sits at offset 0, Plugin at 4 and Obj at 8, with no padding,
    /// because the two ints together fill the first 8 bytes.
    /// </summary>
    internal struct Factory_GetPluginInfo_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
    }

    internal struct Factory_GetBackupDataRead_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
        public nint Log;
        public nint Link;
    }

    internal struct Factory_GetBackupDataWrite_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
        public nint Log;
        public nint Link;
    }

    internal struct Factory_DestroyPluginInfo_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
    }

    internal struct Factory_DestroyBackupDataRead_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
    }

    internal struct Factory_DestroyBackupDataWrite_Args
    {
        public int Result;
        public int Plugin;
        public nint Obj;
    }

    /// <summary>
    /// In a 64-bit process Result takes bytes 0 to 3, and four padding bytes follow so that Obj is
    /// aligned to 8. Out then sits at 16, for 24 bytes in all. In a 32-bit process the struct is 12
    /// bytes with no padding.
    /// </summary>
    internal struct PluginInfo_GetVersion_Args
    {
        public int Result;
        public nint Obj;
        public nint Out;
    };

    internal struct PluginInfo_GetName_Args
    {
        public int Result;
        public nint Obj;
        public nint Out;
    };

    internal struct PluginInfo_GetAuthParams_Args
    {
        public int Result;
        public nint Obj;
        public nint ClientKey;
        public nint ClientSecret;
        public nint AuthEndpoint;
        public nint TokenEndpoint;
        public nint Scope;
        public nint Ports;
    };

    /// <summary>
    /// The batching switches are ints here, but PluginFeatures holds them as bool, so copying
    /// between the two needs a conversion such as value != 0.
    /// </summary>
    internal struct PluginInfo_GetFeatures_Args
    {
        public int Result;
        public nint Obj;
        public int SupportsReadBatching;
        public int SupportsWriteBatching;
    };

    internal struct PluginInfo_GetFileSystemType_Args
    {
        public int Result;
        public nint Obj;
        public uint FileSystemType;
    }

    internal struct PluginInfo_GetCategory_Args
    {
        public int Result;
        public nint Obj;
        public int Category;
    }

    internal struct PluginInfo_IsSeekFileSupported_Args
    {
        public int Result;
        public nint Obj;
        public int Out;
    };

    internal struct PluginInfo_IsMoveFileSupported_Args
    {
        public int Result;
        public nint Obj;
        public int Out;
    };

    internal struct PluginInfo_IsConfigurable_Args
    {
        public int Result;
        public nint Obj;
        public int Out;
    };

    /// <summary>
    /// Most IBackupData* structs put an int ErrorId third, after Obj. OnStop and
    /// EscapeIllegalSymbols are the only ones without it.
    /// </summary>
    internal struct IBackupDataRead_OpenFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public int Mode;
        public uint Fh;
    };

    internal struct IBackupDataRead_ReadFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint Buf;
        public uint Sz;
        public uint Fh;
    }

    internal struct IBackupDataRead_SeekFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Fh;
        /// <summary>
        /// Offset is a ulong, so only non-negative positions can be expressed.
        /// </summary>
        public ulong Offset;
    };

    internal struct IBackupDataRead_CloseFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Fh;
    };

    internal struct IBackupDataRead_GetElementAttributes_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        /// <summary>
        /// Each Has* int is paired with the long or ulong after it and marks whether that value is
        /// present. In a 64-bit process each of these ints is followed by four padding bytes, which
        /// keep the next 8-byte field aligned.
        /// </summary>
        public int HasCreationDate;
        public long CreationDate;
        public int HasLastAccessDate;
        public long LastAccessDate;
        public int HasLastModificationDate;
        public long LastModificationDate;
        public int HasSize;
        public ulong Size;
        public uint Type;
        public nint Custom;
    };

    internal struct IBackupDataRead_GetListing_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public nint Listing; // std::vector<file_info>
    }

    internal struct IBackupDataRead_OnStop_Args
    {
        public int Result;
        public nint Obj;
    }

    /// <summary>
    /// TotalSpace and FreeSpace are ulong slots placed after the StrPath input.
    /// </summary>
    internal struct IBackupDataRead_GetDirectorySpaceInfo_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public ulong TotalSpace;
        public ulong FreeSpace;
    }

    /// <summary>
    /// NewReadBatch, AddToReadBatch, FlushReadBatch and ReleaseReadBatch all carry a uint Bh after
    /// ErrorId. In AddToReadBatch a StrPath comes before it.
    /// </summary>
    internal struct IBackupDataRead_NewReadBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Bh;
    };

    internal struct IBackupDataRead_AddToReadBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public uint Bh;
    };

    internal struct IBackupDataRead_FlushReadBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Bh;
    };

    internal struct IBackupDataRead_ReleaseReadBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Bh;
    };

    internal struct IBackupDataRead_EscapeIllegalSymbols_Args
    {
        public int Result;
        public nint Obj;
        public nint StrPath;
        public nint Out;
    }

    internal struct IBackupDataWrite_WriteFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint Buf;
        public uint Sz;
        public uint Fh;
    }

    /// <summary>
    /// The field order and types are the same as in IBackupDataRead_GetElementAttributes_Args, so
    /// the two structs have identical layouts.
    /// </summary>
    internal struct IBackupDataWrite_SetElementAttributes_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public int HasCreationDate;
        public long CreationDate;
        public int HasLastAccessDate;
        public long LastAccessDate;
        public int HasLastModificationDate;
        public long LastModificationDate;
        public int HasSize;
        public ulong Size;
        public uint Type;
        public nint custom;
    };

    internal struct IBackupDataWrite_CreateFolder_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
    };

    internal struct IBackupDataWrite_DeleteFolder_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
    };

    internal struct IBackupDataWrite_DeleteFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
    };

    internal struct IBackupDataWrite_MoveFile_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPathFrom;
        public nint StrPathTo;
    };

    /// <summary>
    /// BeginTransaction and CommitTransaction carry nothing beyond Obj and ErrorId.
    /// </summary>
    internal struct IBackupDataWrite_BeginTransaction_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
    };
    internal struct IBackupDataWrite_CommitTransaction_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
    };

    /// <summary>
    /// The write batch set has New, AddTo and Release entries, each with a uint Bh, and no flush
    /// entry, unlike the read batch set.
    /// </summary>
    internal struct IBackupDataWrite_NewWriteBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Bh;
    };

    internal struct IBackupDataWrite_AddToWriteBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public nint StrPath;
        public uint Bh;
    };

    internal struct IBackupDataWrite_ReleaseWriteBatch_Args
    {
        public int Result;
        public nint Obj;
        public int ErrorId;
        public uint Bh;
    };
}
