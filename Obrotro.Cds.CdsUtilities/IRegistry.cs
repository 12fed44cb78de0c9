using System;
using Microsoft.Win32;

namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// The registry roots and whole-path value access, so that callers can be handed another registry.
    /// </summary>
    public interface IRegistry
    {
        IRegistryKey ClassesRoot { get; }
        IRegistryKey CurrentConfig { get; }
        IRegistryKey CurrentUser { get; }
        IRegistryKey DynData { get; }
        IRegistryKey LocalMachine { get; }
        IRegistryKey PerformanceData { get; }
        IRegistryKey Users { get; }

        object GetValue(string keyName, string valueName, object defaultValue);
        void SetValue(string keyName, string valueName, object value);
        void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind);
    }

    /// <summary>
    /// One open registry key; OpenSubKey returns null for a missing subkey.
    /// </summary>
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubKey(string name);
        IRegistryKey OpenSubKey(string subKeyName);
        IRegistryKey OpenSubKey(string subKeyName, bool readWrite);
        object GetValue(string valueName);
        object GetValue(string valueName, object defaultValue);
        RegistryValueKind GetValueKind(string valueName);
        void SetValue(string valueName, object value);
        void SetValue(string valueName, object value, RegistryValueKind valueKind);
        void DeleteValue(string valueName);
        void AbortWait();
        void Close();
        bool WaitForKeyValuesChange(bool watchSubTree, RegistryNotifyFilters filter);
    }

    /// <summary>
    /// The changes RegNotifyChangeKeyValue reports (REG_NOTIFY_CHANGE_* in Winreg.h).
    /// </summary>
    [Flags]
    public enum RegistryNotifyFilters
    {
        KeyNameChange = 0x1,
        AttributeChange = 0x2,
        ValueChange = 0x4,
        SecurityChange = 0x8
    }
}
