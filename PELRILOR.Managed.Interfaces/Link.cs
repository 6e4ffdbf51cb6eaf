/*
 * Wraps a native link handle to read and write named string parameters. Each successful read gets
 * a native string, copies its text into a managed string and then frees the native memory. On
 * Windows the text is read straight from the string. On other platforms it is read through a
 * duplicate, which is released before the original.
 */
using System.Runtime.InteropServices;

namespace PELRILOR.Managed.Interfaces
{
    public class Link
    {
        private IntPtr _nativeLink;

        internal Link(IntPtr nativeLink)
        {
            _nativeLink = nativeLink;
        }

        public bool GetValue(string paramName, out string value)
        {
            var getValueResult = Native.Link_GetValue1(_nativeLink, paramName, out var result);
            // A positive result means the value was found; zero or a negative result means it is
            // absent.
            if (getValueResult > 0)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The text is copied into a managed string before String_Free runs; reading
                    // after the free would touch released memory.
                    value = Marshal.PtrToStringUni(Native.String_CStr(result));
                    Native.String_Free(result);
                }
                else
                {
                    // On other platforms the text comes from a duplicate, and both the duplicate
                    // and the original are released.
                    var dup = Native.String_Dup(result);
                    value = Marshal.PtrToStringUni(Native.String_CStrDup(dup));
                    Native.String_FreeDup(dup);
                    Native.String_Free(result);
                }
                return true;
            }
            else
            {
                // On a miss the out value is empty, so callers must use the bool to tell an empty
                // value from an absent one.
                value = string.Empty;
                return false;
            }
        }

        public string GetValueOrDefault(string paramName)
        {
            return GetValueOrDefault(paramName, string.Empty);
        }

        /// <summary>
        /// Returns defaultValue only when the lookup fails; a value that is found but empty is
        /// returned as empty.
        /// </summary>
        public string GetValueOrDefault(string paramName, string defaultValue)
        {
            return GetValue(paramName, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Follows the same steps as the single-name overload, but the lookup also names a file.
        /// </summary>
        public bool GetValue(string file, string paramName, out string value)
        {
            var getValueResult = Native.Link_GetValue2(_nativeLink, file, paramName, out var result);
            if (getValueResult > 0)
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    value = Marshal.PtrToStringUni(Native.String_CStr(result));
                    Native.String_Free(result);
                }
                else
                {
                    var dup = Native.String_Dup(result);
                    value = Marshal.PtrToStringUni(Native.String_CStrDup(dup));
                    Native.String_FreeDup(dup);
                    Native.String_Free(result);
                }
                return true;
            }
            else
            {
                value = string.Empty;
                return false;
            }
        }

        public bool SetValue(string paramName, string value)
        {
            // Any positive native result counts as success.
            return Native.Link_SetValue(_nativeLink, paramName, value) > 0;
        }
    }
}
