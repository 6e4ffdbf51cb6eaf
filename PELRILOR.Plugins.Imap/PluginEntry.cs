using System.Runtime.InteropServices;
using PELRILOR.Managed.Interfaces;

namespace PELRILOR.Plugins.Imap
{
    // The class the native host calls: it takes the address of Invoke through hostfxr.
    public static class PluginEntry
    {
        private static readonly Dispatcher dispatcher = new Dispatcher(new[] { typeof(Email), typeof(Gmail) });

        [UnmanagedCallersOnly]
        public static void Invoke(int method, nint parameters) => dispatcher.Invoke((DispatcherMethod)method, parameters);
    }
}
