/*
 * Declares how to open a subkey under the current-user or local-machine hive, optionally writable
 * or created.
 */
namespace CommonUtils.OsRegistry
{
    public interface IRegistryKeyWrapperProvider
    {
        IRegistryKeyWrapper OpenCurrentUserSubKey(string keyPath, bool writable = false, bool create = false);

        IRegistryKeyWrapper OpenLocalMachineSubKey(string keyPath, bool writable = false, bool create = false);
    }
}
