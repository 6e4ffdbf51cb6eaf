/*
 * Declares the managed contract a plugin implements: a factory yielding an IPluginInfo and read or
 * write objects built from a Log and a Link. The method names match the Factory_* and PluginInfo_*
 * DispatcherMethod entries.
 */
namespace PELRILOR.Managed.Interfaces
{
    public interface IPluginFactory
    {
        IPluginInfo GetPluginInfo();
        IBackupDataRead GetBackupDataRead(Log log, Link link);
        IBackupDataWrite GetBackupDataWrite(Log log, Link link);
    }

    public interface IPluginInfo : IDisposable
    {
        string GetVersion();
        string GetName();
        PluginAuthParams? GetAuthParams();
        PluginFeatures GetFeatures();
        FileSystemType GetFileSystemType();
        PluginCategory GetCategory();
        bool IsSeekFileSupported();
        bool IsMoveFileSupported();
        bool IsConfigurable();
    }
}
