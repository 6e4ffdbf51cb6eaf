/*
 * Forwards log messages to a native log handle and tags each one with the integer value of its
 * LogEvent.
 */
namespace PELRILOR.Managed.Interfaces
{
    public class Log
    {
        private IntPtr _nativeLog;

        internal Log(IntPtr nativeLog)
        {
            _nativeLog = nativeLog;
        }

        public void Write(LogEvent logEvent, string message)
        {
            WriteNative(logEvent, message);
        }

        /// <summary>
        /// string.Format runs before the native call, so a bad format string or too few args throws
        /// here.
        /// </summary>
        public void Write(LogEvent logEvent, string format, params object[] args)
        {
            WriteNative(logEvent, string.Format(format, args));
        }

        public void Write(LogEvent logEvent, Exception e)
        {
            // Each line of the exception text, such as the message and every stack frame, becomes
            // its own log entry at the same level.
            using var reader = new StringReader(e.ToString());
            string? line;
            while((line = reader.ReadLine()) != null)
            {
                WriteNative(logEvent, line);
            }
        }

        private void WriteNative(LogEvent logEvent, string message)
        {
            Native.Log_Write(_nativeLog, (int)logEvent, message);
        }
    }
}
