/*
 * Lets managed code add entries to a native file list that it reaches only through a pointer. Add
 * copies a managed FAttributes into a sequential FileAttributesWrapper, turning each present date
 * into Unix seconds and setting the matching Has flag. A non-empty Custom string is copied into a
 * native string. The wrapper's stack address is passed to FileList_Add, and the native string is
 * freed afterwards.
 */
using System.Runtime.InteropServices;

namespace PELRILOR.Managed.Interfaces;

public struct FileList
{
    /// <summary>
    /// Native list handle supplied by internal code; this struct never frees it.
    /// </summary>
    private IntPtr _nativeFileList;

    internal FileList(IntPtr nativeFileList)
    {
        _nativeFileList = nativeFileList;
    }

    public void Add(string name, FAttributes attributes)
    {
        AddUnsafe(name, attributes);
    }

    private unsafe void AddUnsafe(string name, FAttributes attributes)
    {
        FileAttributesWrapper wrapped;
        if (attributes.CreationDate.HasValue)
        {
            wrapped.HasCreationDate = 1;
            // Whole seconds since 1970-01-01 UTC, so 00:01:30 UTC on that day gives 90; fractions
            // of a second are dropped.
            wrapped.CreationDate = attributes.CreationDate.Value.ToUnixTimeSeconds();
        }
        else
        {
            wrapped.HasCreationDate = 0;
        }
        if (attributes.LastAccessDate.HasValue)
        {
            wrapped.HasLastAccessDate = 1;
            wrapped.LastAccessDate = attributes.LastAccessDate.Value.ToUnixTimeSeconds();
        }
        else
        {
            wrapped.HasLastAccessDate = 0;
        }
        if (attributes.LastModificationDate.HasValue)
        {
            wrapped.HasLastModificationDate = 1;
            wrapped.LastModificationDate = attributes.LastModificationDate.Value.ToUnixTimeSeconds();
        }
        else
        {
            wrapped.HasLastModificationDate = 0;
        }
        if (attributes.Size.HasValue)
        {
            wrapped.HasSize = 1;
            wrapped.Size = attributes.Size.Value;
        }
        else
        {
            wrapped.Size = 0;
        }
        wrapped.Type = (uint)attributes.Type;

        var custom = IntPtr.Zero;
        if (attributes.Custom != null && attributes.Custom.Length > 0)
        {
            custom = Native.String_Alloc(attributes.Custom);
            wrapped.Custom = custom;
        }

        // The wrapper lives on this method's stack, so its address is valid only for the length of
        // this call.
        Native.FileList_Add(_nativeFileList, name, (IntPtr)(&wrapped));

        // The native Custom string is freed right after the call, so the native list must copy it
        // rather than keep the pointer.
        if (custom != IntPtr.Zero)
        {
            Native.String_Free(custom);
        }
    }

    /// <summary>
    /// Sequential layout keeps this field order for the native struct; reordering or retyping
    /// fields changes what the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileAttributesWrapper
    {
        public int HasCreationDate;
        public long CreationDate;
        public int HasLastAccessDate;
        public long LastAccessDate;
        public int HasLastModificationDate;
        public long LastModificationDate;
        public int HasSize;
        public ulong Size;
        public uint Type;
        public IntPtr Custom;
    }
}
