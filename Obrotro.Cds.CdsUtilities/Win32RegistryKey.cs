using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

// Major Code Smell - This unavoidably exceeds the usual class size guidelines as the bulk of the class is p/invoke signatures for calls like RegNotifyChangeKeyValue
namespace Obrotro.Cds.CdsUtilities
{
    #region Internal Registry manipulation classes

    /// <summary>
    /// An implementation of IRegistryKey based on the native Win32 APIs.
    /// </summary>
    internal class Win32RegistryKey : IRegistryKey, IDisposable
    {
        /// <summary>
        /// Each instance pairs a managed key with a native handle to the same key; the managed key
        /// serves value reads and writes, while the native handle exists only so
        /// RegNotifyChangeKeyValue can be called on it.
        /// </summary>
        private Microsoft.Win32.RegistryKey key;
        private NativeMethods.SafeRegistryHandle nativeKeyHandle;
        /// <summary>
        /// Shared by Close and AbortWait to wake a thread blocked in WaitForKeyValuesChange;
        /// auto-reset, so one Set releases exactly one wait.
        /// </summary>
        private AutoResetEvent closeEvent = new AutoResetEvent(false);

        /// <summary>
        /// Constructor for a registry key based on the logical registry roots.
        /// </summary>
        /// <param name="root">The key to wrap.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.ArgumentException.#ctor(System.String)")]
        internal Win32RegistryKey(RegistryRoot root)
        {
            // The predefined root handles are passed with ownsHandle false, so releasing the
            // wrapper never calls RegCloseKey on a system root.
            switch (root)
            {
                case RegistryRoot.ClassesRoot:
                    this.key = Microsoft.Win32.Registry.ClassesRoot;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CLASSES_ROOT, false);
                    break;
                case RegistryRoot.CurrentConfig:
                    this.key = Microsoft.Win32.Registry.CurrentConfig;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_CONFIG, false);
                    break;
                case RegistryRoot.CurrentUser:
                    this.key = Microsoft.Win32.Registry.CurrentUser;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_CURRENT_USER, false);
                    break;
                case RegistryRoot.DynamicData:
                    this.key = Microsoft.Win32.Registry.DynData;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_DYN_DATA, false);
                    break;
                case RegistryRoot.LocalMachine:
                    this.key = Microsoft.Win32.Registry.LocalMachine;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_LOCAL_MACHINE, false);
                    break;
                case RegistryRoot.PerformanceData:
                    this.key = Microsoft.Win32.Registry.PerformanceData;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_PERFORMANCE_DATA, false);
                    break;
                case RegistryRoot.Users:
                    this.key = Microsoft.Win32.Registry.Users;
                    this.nativeKeyHandle = new NativeMethods.SafeRegistryHandle(NativeMethods.HKEY_USERS, false);
                    break;
                default:
                    throw new ArgumentException("Unrecognised registry root");
            }
        }

        /// <summary>
        /// Private constructor used when wrapping subkey handles only available via the native API.
        /// </summary>
        /// <param name="key">The key to wrap.</param>
        private Win32RegistryKey(Microsoft.Win32.RegistryKey key, NativeMethods.SafeRegistryHandle nativeKey)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (nativeKey == null)
            {
                throw new ArgumentNullException("nativeKey");
            }
            this.key = key;
            this.nativeKeyHandle = nativeKey;
        }

        /// <summary>
        /// Returns null when the managed open found no key, so OpenSubKey can report a missing
        /// subkey without a second check.
        /// </summary>
        private static Win32RegistryKey WrapRegistryKey(Microsoft.Win32.RegistryKey subKey, NativeMethods.SafeRegistryHandle nativeSubKey)
        {
            if (subKey == null || nativeSubKey == null)
            {
                return null;
            }
            return new Win32RegistryKey(subKey, nativeSubKey);
        }

        #region IRegistryKey Members

        /// <summary>
        /// Create a key path (creating missing keys along the way) and return a handle to it.
        /// </summary>
        /// <param name="name">The path to the key. If empty, return this key.</param>
        /// <returns>The wrapped key.</returns>
        public IRegistryKey CreateSubKey(string name)
        {
            // An empty or null name returns this same instance rather than a new wrapper, so
            // callers must not dispose the result separately from this key.
            if (string.IsNullOrEmpty(name))
            {
                return this;
            }
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }

            //Make sure the .NET framework has created the full key structure
            Microsoft.Win32.RegistryKey newKey = key.CreateSubKey(name);

            //Get the handle to the native registry subkey
            NativeMethods.SafeRegistryHandle newNativeKeyHandle;
            // The native handle is always opened with Read rights, which include Notify; that is
            // all RegNotifyChangeKeyValue needs, even when the managed key was opened writable.
            uint ret = NativeMethods.RegOpenKeyEx(this.nativeKeyHandle, name, 0, NativeMethods.RegistryAccessRights.Read, out newNativeKeyHandle);
            if (ret != 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Native registry subkey '{0}' open failed: {1}", name, ret), "name");
            }

            // By this point the native open has succeeded, so the result is never null here; ret
            // holds the Win32 error code reported in the exception.
            return WrapRegistryKey(newKey, newNativeKeyHandle);
        }

        /// <summary>
        /// Get a wrapped version of a subkey.
        /// </summary>
        /// <param name="subKeyName">The key to open. If empty, return this key.</param>
        /// <returns>The wrapped subkey, or null if it didn't exist.</returns>
        public IRegistryKey OpenSubKey(string subKeyName)
        {
            if (string.IsNullOrEmpty(subKeyName))
            {
                return this;
            }
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }

            Log.TraceEntryExit(
                "RegistryKey.OpenSubKey, key is '{0}', subkey is '{1}'",
                key.Name, subKeyName);

            //Get the normal registry key first and if there is no key, return straight away
            Microsoft.Win32.RegistryKey newKey = key.OpenSubKey(subKeyName);
            // Stays null when the managed key is missing, which makes WrapRegistryKey return null
            // instead of a half-built wrapper.
            NativeMethods.SafeRegistryHandle newNativeKeyHandle = null;
            if (newKey != null)
            {
                //Get the handle to the native registry subkey
                uint ret = NativeMethods.RegOpenKeyEx(this.nativeKeyHandle, subKeyName, 0, NativeMethods.RegistryAccessRights.Read, out newNativeKeyHandle);
                if (ret != 0)
                {
                    // The managed open succeeded but the native open failed, so the two views of
                    // the key disagree; this is treated as an argument error.
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Native registry subkey '{0}' of '{1}' open failed: {2}", subKeyName, key.Name, ret), "subKeyName");
                }
            }

            return WrapRegistryKey(newKey, newNativeKeyHandle);
        }

        /// <summary>
        /// Get a wrapped version of a subkey.
        /// </summary>
        /// <param name="subKeyName">The key to open. If null or empty, return this key.</param>
        /// <param name="readWrite">Whether or not to open the key for read-write.</param>
        /// <returns>The wrapped subkey, or null if it didn't exist.</returns>
        public IRegistryKey OpenSubKey(string subKeyName, bool readWrite)
        {
            if (string.IsNullOrEmpty(subKeyName))
            {
                return this;
            }
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }

            Log.TraceEntryExit(
                "RegistryKey.OpenSubKey, key is '{0}', subkey is '{1}', readwrite is {2}",
                key.Name, subKeyName, readWrite);

            //Get the normal registry key first and if there is no key, return straight away
            Microsoft.Win32.RegistryKey newKey = key.OpenSubKey(subKeyName, readWrite);
            NativeMethods.SafeRegistryHandle newNativeKeyHandle = null;
            if (newKey != null)
            {
                //Get the handle to the native registry subkey, opening for read always
                uint ret = NativeMethods.RegOpenKeyEx(this.nativeKeyHandle, subKeyName, 0, NativeMethods.RegistryAccessRights.Read, out newNativeKeyHandle);
                if (ret != 0)
                {
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Native registry subkey '{0}' of '{1}' open failed: {2}", subKeyName, key.Name, ret), "subKeyName");
                }
            }

            return WrapRegistryKey(newKey, newNativeKeyHandle);
        }

        /// <summary>
        /// Get the value of a key's value.
        /// </summary>
        /// <param name="valueName">The value to read.</param>
        /// <returns>The value's data or null for a missing value.</returns>
        public object GetValue(string valueName)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            return key.GetValue(valueName);
        }

        /// <summary>
        /// Get the value of a key's value with specifying a default return value for a nonexistent value.
        /// </summary>
        /// <param name="valueName">The value to read.</param>
        /// <param name="defaultValue">The value to return from a missing value, typically missing values return null.</param>
        /// <returns>The value's data or the default value specified should the value be missing.</returns>
        public object GetValue(string valueName, object defaultValue)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            return key.GetValue(valueName, defaultValue);
        }

        /// <summary>
        /// Get the kind of the value in the registry.
        /// </summary>
        /// <param name="valueName">The value to check</param>
        /// <returns>The kind of the value</returns>
        public Microsoft.Win32.RegistryValueKind GetValueKind(string valueName)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            return key.GetValueKind(valueName);
        }

        /// <summary>
        /// Set the value of a sub-key. Value will be set as type DWORD if the data is numeric,
        /// otherwise it will be written back as a string.
        /// </summary>
        /// <param name="valueName">The value to write.</param>
        /// <param name="value">The value to set.</param>
        public void SetValue(string valueName, object value)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            key.SetValue(valueName, value);
        }

        /// <summary>
        /// Set the value of a sub-key.
        /// </summary>
        /// <param name="valueName">The value to write.</param>
        /// <param name="value">The value to set</param>
        /// <param name="valueKind">The type of the value being written. A common
        /// type is REG_EXPAND_SZ or DWORD. ValueKind.String corresponds to REG_SZ
        /// Using the wrong kind may result in inability to read value back from
        /// registry as string.</param>
        public void SetValue(string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            key.SetValue(valueName, value, valueKind);
        }

        /// <summary>
        /// Delete a value from the registry.
        /// </summary>
        /// <param name="valueName">The value to delete.</param>
        public void DeleteValue(string valueName)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }
            key.DeleteValue(valueName);
        }        

        /// <summary>
        /// Abort a wait that is currently in progress
        /// </summary>
        public void AbortWait()
        {
            // Wakes a pending WaitForKeyValuesChange, which then returns false. If no wait is
            // pending, the event stays signalled and the next wait returns false at once.
            this.closeEvent.Set();
        }

        /// <summary>
        /// Close the handle.
        /// </summary>
        public void Close()
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }

            //In logging here, use the key name because the handle will have gone by the time this is called!
            Log.TraceEntryExit("Win32RegistryKey.Close() for '{0}'", key.Name);

            //Close the .NET/key but leave the native reference in case there's a change event in progress
            this.nativeKeyHandle = null;
            key.Close();
            key = null;
            // Wakes any blocked WaitForKeyValuesChange so it returns false, meaning "shut down".
            this.closeEvent.Set();
        }

        /// <summary>
        /// Blocking wait for a change to the registry key (synchronous).
        /// </summary>
        /// <param name="watchSubTree">Controls whether or not to monitor sub-key changes</param>
        /// <param name="filter">The filter to use to detect change</param>
        /// <returns>True if there was a change, false if the process should shut down</returns>
        public bool WaitForKeyValuesChange(bool watchSubTree, RegistryNotifyFilters filter)
        {
            if (this.key == null)
            {
                throw new ObjectDisposedException("key");
            }

            // The name is kept for the exit trace, because Close may clear key during the wait.
            string keyName = key.Name;
            Log.TraceEntryExit("WaitForKeyValuesChange for registry key '{0}'", keyName);

            // A fresh event for each call; the asynchronous registration signals it once on the
            // first matching change, so each change must be waited for again with a new
            // registration.
            WaitHandle changeEvent = new AutoResetEvent(false);
            uint ret = nativeKeyHandle.RegNotifyChangeKeyValue(watchSubTree, filter, changeEvent, true);
            if (ret != 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Failed to monitor for Registry Change, error {0}", ret));
            }

            const int waitWakeShutdown = 0;             //Index of closeEvent in wait objects - wake for shutdown
            const int waitWakeChange = 1;               //Index of changeEvent in wait objects - wake for change

            // Wait with a 10 second timeout so that in the event
            // of this thread dying the process will close.
            int wokeWith;
            // Each 10000 ms timeout only loops back into the wait, so this call returns only on
            // closeEvent or a change, never on the timeout.
            do
            {
                WaitHandle[] waitObjects = new WaitHandle[2];
                // Slot order matters: when both events are signalled, WaitAny returns the lowest
                // index, so shutdown wins over a pending change.
                waitObjects[waitWakeShutdown] = closeEvent;
                waitObjects[waitWakeChange] = changeEvent;
                int timeout = 10000;
                wokeWith = WaitHandle.WaitAny(waitObjects, timeout, false);
            } while (wokeWith == WaitHandle.WaitTimeout); // Loop back into the wait if we wake on the timeout

            bool changed = (wokeWith == waitWakeChange);
            changeEvent.Close();
            Log.TraceEntryExit("WaitForKeyValuesChange exit for registry key '{0}', result {1}", keyName, changed);
            return changed;
        }

        #endregion

        #region Object overrides

        /// <summary>
        /// Overridden to provide object comparison.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns>true or false</returns>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            Win32RegistryKey o = obj as Win32RegistryKey;
            if (o == null)
            {
                return false;
            }
            // Equality compares the wrapped managed keys, so two wrappers of the same key object
            // are equal even if their native handles differ.
            return object.Equals(this.key, o.key);
        }

        /// <summary>
        /// Overridden due to overriding Equals.
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // Throws once the key is closed, because key is null then.
            return key.GetHashCode();
        }

        /// <summary>
        /// Overridden for more improved debugging.
        /// </summary>
        /// <returns>String name of object</returns>
        public override string ToString()
        {
            if (this.key != null)
            {
                return key.ToString();
            }
                    
            // After Close the key is gone, so this falls back to the type name.
            return base.ToString();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose function implementing the IDisposable pattern.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The normal dispose function.
        /// </summary>
        /// <param name="disposing">whether or not is disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Close throws on an already closed key, so it is called only while the key is
                // still open; this keeps Dispose repeatable.
                if (this.key != null)
                {
                    Close();
                }
                if (this.closeEvent != null)
                {
                    this.closeEvent.Close();
                    this.closeEvent = null;
                }
            }
        }

        #endregion

        #region Native Registry Handling

        /// <summary>
        /// Native methods for accessing the registry
        /// </summary>
        private static class NativeMethods
        {
            //Registry key root handles taken from Winreg.h
            public static readonly IntPtr HKEY_CLASSES_ROOT = new IntPtr((unchecked((int)0x80000000)));
            public static readonly IntPtr HKEY_CURRENT_USER = new IntPtr((unchecked((int)0x80000001)));
            public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr((unchecked((int)0x80000002)));
            public static readonly IntPtr HKEY_USERS = new IntPtr((unchecked((int)0x80000003)));
            public static readonly IntPtr HKEY_PERFORMANCE_DATA = new IntPtr((unchecked((int)0x80000004)));
            public static readonly IntPtr HKEY_CURRENT_CONFIG = new IntPtr((unchecked((int)0x80000005)));
            public static readonly IntPtr HKEY_DYN_DATA = new IntPtr((unchecked((int)0x80000006)));

            /// <summary>
            /// Zero and -1 count as invalid handles; the predefined roots have their high bit set,
            /// so they are neither.
            /// </summary>
            public class SafeRegistryHandle :
                Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
            {
                public SafeRegistryHandle()
                    : base(true)
                {
                }

                public SafeRegistryHandle(IntPtr handle, bool ownsHandle)
                    : base(ownsHandle)
                {
                    SetHandle(handle);
                }

                [DllImport("Advapi32.dll", SetLastError = true)]
                public static extern int RegCloseKey(IntPtr regKeyHandle);

                protected override bool ReleaseHandle()
                {
                    // RegCloseKey returns zero on success, so a non-zero result reports a failed
                    // release.
                    return RegCloseKey(handle) == 0;
                }

                public uint RegNotifyChangeKeyValue(bool watchSubtree, RegistryNotifyFilters notifyFilter, WaitHandle eventHandle, bool asynchronous)
                {
                    return NativeMethods.RegNotifyChangeKeyValue(this, watchSubtree, notifyFilter, eventHandle.SafeWaitHandle, asynchronous);
                }
            }

            [DllImport("Advapi32.dll", SetLastError = true)]
            public static extern uint RegNotifyChangeKeyValue(SafeHandle regKeyHandle, [MarshalAs(UnmanagedType.Bool)] bool watchSubtree, RegistryNotifyFilters notifyFilter, Microsoft.Win32.SafeHandles.SafeWaitHandle eventHandle, [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

            [Flags]
            public enum RegistryAccessRights
            {
                Delete = 0x00010000,
                ReadControl = 0x00020000,
                WriteAccessControl = 0x00040000,
                WriteOwner = 0x00080000,
                Synchronize = 0x00100000,
                QueryValue = 0x0001,
                SetValue = 0x0002,
                CreateSubKey = 0x0004,
                EnumerateSubKey = 0x0008,
                Notify = 0x0010,
                CreateLink = 0x0020,
                Wow6464 = 0x0100,
                Wow6432 = 0x0200,
                Wow64Res = 0x0300,
                /// <summary>
                /// Read combines query, enumerate and notify rights; notify is the right that
                /// change monitoring depends on.
                /// </summary>
                Read = ReadControl | QueryValue | EnumerateSubKey | Notify,
                Write = ReadControl | SetValue | CreateSubKey
            }

            [DllImport("Advapi32.dll", SetLastError = true)]
            [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "4#", Justification = "Must match Win32 API")]
            [SuppressMessage("Microsoft.Naming", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "Member", Justification = "Match Win32 API")]
            public static extern uint RegOpenKeyEx(SafeRegistryHandle regKeyHandle, string subKey, uint options, RegistryAccessRights accessRights, out SafeRegistryHandle subKeyHandle);
        }

        #endregion

        /// <summary>
        /// Enumeration to make it easy to convert a key root to a native key handle and 
        /// underlying .NET key object
        /// </summary>
        internal enum RegistryRoot
        {
            ClassesRoot,
            CurrentConfig,
            CurrentUser,
            DynamicData,
            LocalMachine,
            PerformanceData,
            Users
        }
    }

    #endregion

}
