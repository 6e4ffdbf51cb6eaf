/*
 * Declares the native entry points that the managed wrappers call: string duplication, access and
 * release, log writes, link parameter access and list appends. The raw string-handle functions use
 * DllImport and take or return plain pointers. The others use source-generated LibraryImport,
 * which marshals managed strings as UTF-16 for the duration of the call. Native strings that these
 * functions hand back are released by the caller, as Link and FileList do with String_Free.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PELRILOR.Managed.Interfaces
{
    /// <summary>
    /// Contains methods which are implemented in the native runtime.
    /// </summary>
    internal static partial class Native
    {
        /// <summary>
        /// The runtime resolves this library name through its native library probing on each
        /// platform.
        /// </summary>
        private const string NativeLibrary = "HBLib";

        /// <summary>
        /// UTF-16 matches the Unicode CharSet used by the DllImport declarations.
        /// </summary>
        private const StringMarshalling NativeStringMarshalling = StringMarshalling.Utf16;

        /// <summary>
        /// ExactSpelling stops the runtime from trying suffixed entry-point names, so the export
        /// must be named exactly as written.
        /// </summary>
        [DllImport(NativeLibrary, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint="String_Dup")]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static extern IntPtr String_Dup(IntPtr nativeStr);

        [DllImport(NativeLibrary, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint="String_CStr")]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static extern IntPtr String_CStr(IntPtr nativeStr);

        [DllImport(NativeLibrary, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint="String_CStrDup")]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static extern IntPtr String_CStrDup(IntPtr nativeStr);

        [DllImport(NativeLibrary, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint="String_Free")]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static extern void String_Free(IntPtr nativeStr);

        [DllImport(NativeLibrary, CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint="String_FreeDup")]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static extern void String_FreeDup(IntPtr nativeStr);

        /// <summary>
        /// Copies a managed string into a new native string; each call must be paired with
        /// String_Free.
        /// </summary>
        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial IntPtr String_Alloc(string value);

        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial void String_Assign(IntPtr nativeStr, string value);

        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial void Log_Write(IntPtr nativeLog, int e, string message);

        /// <summary>
        /// On success this returns a positive value and puts a native string in value, which the
        /// caller must free; Link treats any other result as absent.
        /// </summary>
        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial int Link_GetValue1(IntPtr nativeLink, string paramName, out IntPtr value);

        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial int Link_GetValue2(IntPtr nativeLink, string file, string paramName, out IntPtr value);

        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial int Link_SetValue(IntPtr nativeLink, string paramName, string value);

        /// <summary>
        /// attributes must point to a FileAttributesWrapper laid out the way the native side
        /// expects.
        /// </summary>
        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial void FileList_Add(IntPtr nativeFileList, string name, IntPtr attributes);

        [LibraryImport(NativeLibrary, StringMarshalling = NativeStringMarshalling)]
        [UnmanagedCallConv(CallConvs = new[] { typeof(CallConvCdecl) })]
        public static partial void StringList_Add(IntPtr nativeFileList, string value);
    }
}
