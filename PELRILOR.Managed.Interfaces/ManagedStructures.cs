/*
 * Provides the exception type plugins use to report an ErrorCode, plus a small struct of plugin
 * capability switches. Each static helper on PluginException throws at once with a fixed code.
 * Every constructor records a code, and the ones that take none default to FAILED, so a catcher
 * can always read ErrorCode however the exception was built.
 */
using System.Diagnostics.CodeAnalysis;

namespace PELRILOR.Managed.Interfaces
{
    public class PluginException : Exception
    {
        /// <summary>
        /// Creates FAILED exception
        /// </summary>
        /// 
        [DoesNotReturn]
        public static void Failed()
        {
            // Throws directly instead of returning an exception object, so a call is written as
            // PluginException.Failed(); on its own. [DoesNotReturn] tells nullable flow analysis
            // that code after such a call is unreachable.
            throw new PluginException(ErrorCode.FAILED);
        }

        /// <summary>
        /// Creates CRITICAL exception
        /// </summary>
        /// 
        [DoesNotReturn]
        public static void Critical()
        {
            throw new PluginException(ErrorCode.CRITICAL);
        }

        /// <summary>
        /// Creates PATH_NOT_FOUND exception
        /// </summary>
        /// 
        [DoesNotReturn]
        public static void NotFound()
        {
            throw new PluginException(ErrorCode.PATH_NOT_FOUND);
        }

        /// <summary>
        /// Creates NOT_SUPPORTED exception
        /// </summary>
        /// 
        [DoesNotReturn]
        public static void NotSuppored()
        {
            throw new PluginException(ErrorCode.NOT_SUPPORTED);
        }

        /// <summary>
        /// Creates HANDLE_EOF exception
        /// </summary>
        /// 
        [DoesNotReturn]
        public static void Eof()
        {
            throw new PluginException(ErrorCode.HANDLE_EOF);
        }

        /// <summary>
        /// The setter is private, so the value is fixed once a constructor has run.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        public PluginException() : this(ErrorCode.FAILED) { }
        public PluginException(string message) : this(ErrorCode.FAILED, message) { }
        public PluginException(string message, System.Exception inner) : this(ErrorCode.FAILED, message, inner) { }

        /// <summary>
        /// No text is passed to the base class, so the exception keeps the default base message.
        /// </summary>
        public PluginException(ErrorCode errorCode) => ErrorCode = errorCode;

        public PluginException(ErrorCode errorCode, string message) : base(message) => ErrorCode = errorCode;

        public PluginException(ErrorCode errorCode, string message, Exception inner) : base(message, inner) => ErrorCode = errorCode;

    }

    public struct PluginFeatures
    {
        public bool SupportsReadBatching { set; get; }
        public bool SupportsWriteBatching { set; get; }

        /// <summary>
        /// This explicit parameterless constructor starts both switches as false, which is also
        /// what default(PluginFeatures) gives.
        /// </summary>
        public PluginFeatures()
        {
            SupportsReadBatching = false;
            SupportsWriteBatching = false;
        }

        internal void ToNativePluginFeatures(nint nativePluginFeatures)
        {
        }
    }
}
