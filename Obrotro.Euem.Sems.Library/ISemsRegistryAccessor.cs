namespace Obrotro.Euem.Sems.Library
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Reads settings from one registry key; the overloads without a default throw
    /// EuemRegistryEntryMissingException for a missing entry.
    /// </summary>
    public interface ISemsRegistryAccessor : IDisposable
    {
        string GetStringEntry(string entryName);
        string GetStringEntry(string entryName, string defaultValue);
        uint GetDwordEntry(string entryName);
        uint GetDwordEntry(string entryName, uint defaultValue);
        ICollection<string> SubKeys { get; }
        ISemsRegistryAccessor OpenSubKey(string subkeyName);
    }

    /// <summary>Opens a key under HKEY_LOCAL_MACHINE, or gives null when it is missing.</summary>
    public interface ISemsExternalRegistryAccess
    {
        Microsoft.Win32.RegistryKey OpenHklmRegistry(string keyName);
    }

    /// <summary>A required registry entry is missing or of another kind.</summary>
    [Serializable]
    public class EuemRegistryEntryMissingException : Exception
    {
        public EuemRegistryEntryMissingException(string entryName)
            : base("Registry entry " + entryName + " is missing")
        {
        }
    }
}
