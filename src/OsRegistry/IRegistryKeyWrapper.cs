/*
 * Declares a disposable registry key abstraction. Subkeys are opened, created and deleted as
 * further wrappers; values are read, deleted, or written with a RegistryValueKind; and subkey and
 * value names can be listed.
 */
using Microsoft.Win32;
using System;

namespace CommonUtils.OsRegistry
{
    public interface IRegistryKeyWrapper : IDisposable
    {
        bool IsNull();

        IRegistryKeyWrapper OpenSubKey(string keyPath, bool writable = false, bool create = false);

        IRegistryKeyWrapper CreateSubKey(string keyPath);

        void DeleteSubKey(string keyPath);

        object GetValue(string param);

        void DeleteValue(string param);

        string[] GetSubKeyNames();

        string[] GetValueNames();

        void SetValue(string param, object value, RegistryValueKind registryValueKind);
    }
}
