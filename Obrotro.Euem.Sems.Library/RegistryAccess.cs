namespace Obrotro.Euem.Sems.Library
{
    using System;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using Obrotro.Euem.Sems.Library.Tracing;
    using System.Globalization;

    /// <summary>
    /// Implementation of access to registry keys.
    /// </summary>
    internal class RegistryAccess : ISemsRegistryAccessor, IDisposable
    {
        /// <summary>
        /// The single registry key that must be exist first.
        /// </summary>
        public const string baseKeyName = @"Software\Obrotro\EUEM";

        /// <summary>
        /// The registry key.
        /// </summary>
        private readonly RegistryKey baseKey;
        /// <summary>
        /// The trace component.
        /// </summary>
        private readonly ISemsTrace trace;
        /// <summary>
        /// Whether we've been disposed or not.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Constructs a RegistryAccess object.
        /// </summary>
        /// <param name="factory">The object factory instance to use to get a trace component</param>
        /// <param name="extAccess">The external access we use to open the base key</param>
        internal RegistryAccess(ISemsObjectFactory factory, ISemsExternalRegistryAccess extAccess)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }
            if (extAccess == null)
            {
                throw new ArgumentNullException("extAccess");
            }
            baseKey = extAccess.OpenHklmRegistry(baseKeyName);
            trace = factory.CreateISemsTrace();
        }

        /// <summary>
        /// Constructs a RegistryAccess object from a trace object and an existing registry key.
        /// </summary>
        /// <param name="trace">The trace to use</param>
        /// <param name="baseKey">The key to use</param>
        private RegistryAccess(ISemsTrace trace, RegistryKey baseKey)
        {
            this.trace = trace;
            this.baseKey = baseKey;
        }

        /// <summary>
        /// Helper method for returning a named registry entry handling all the
        /// work for all supported types.
        /// </summary>
        /// <param name="entryName">The name of the entry</param>
        /// <param name="expectedType">The expected type of the value</param>
        /// <param name="defaultValue">Default value if there is no value</param>
        /// <returns></returns>
        private object GetRegistryEntry(string entryName, RegistryValueKind expectedType, object defaultValue)
        {
            // Tracing happens before the null check, so a null name is traced before the exception
            // is thrown.
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Looking for {1}:{0}.", expectedType, entryName);
            if (entryName == null)
            {
                throw new ArgumentNullException("entryName", "The entryName parameter may not be null.");
            }
            if (baseKey == null)
            {
                return ReturnDefaultValue(entryName, expectedType, "base key does not exist", defaultValue);
            }
            // A value that is missing, or whose kind differs from the expected one, falls back to
            // the default. With a null default it throws EuemRegistryEntryMissingException
            // instead.
            object readValue = baseKey.GetValue(entryName);
            if (readValue == null)
            {
                return ReturnDefaultValue(entryName, expectedType, "key does not exist", defaultValue);
            }
            RegistryValueKind readType = baseKey.GetValueKind(entryName);
            if (expectedType != readType)
            {
                return ReturnDefaultValue(entryName, expectedType, string.Format(CultureInfo.CurrentCulture, "actual type {0} does not match", readType), defaultValue);
            }
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Successfully read key {1}:{0} from the registry and it has a value of {2}.", expectedType, entryName, readValue);
            return readValue;
        }

        /// <summary>
        /// Returns the default value for a registry entry if no actual value has been set in the registry.
        /// </summary>
        /// <param name="entryName">The name of the entry</param>
        /// <param name="expectedType">The expected type of the value</param>
        /// <param name="message">Diagnostic message</param>
        /// <param name="defaultValue">Default value to return if there is no value set</param>
        /// <returns></returns>
        private object ReturnDefaultValue(string entryName, RegistryValueKind expectedType, string message, object defaultValue)
        {
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Key {0}:{1} - {2}, so using the default value {3} (null will raise an exception).", entryName, expectedType, message, defaultValue);
            // Null means "required", so the overloads without a default throw when the value is
            // missing.
            if (defaultValue == null)
            {
                throw new EuemRegistryEntryMissingException(entryName);
            }
            return defaultValue;
        }
        #region ISemsRegistryAccessor Members

        /// <summary>
        /// Gets the string value of an existing sub-key.
        /// </summary>
        /// <param name="entryName">The name of the registry entry to get</param>
        /// <returns>The value of the entry</returns>
        /// <exception cref="EuemRegistryEntryMissingException">Thrown if the entry does not exist</exception>
        /// <exception cref="ArgumentNullException">Thrown if the entryName parameter is null</exception>
        public string GetStringEntry(string entryName)
        {
            return GetRegistryEntry(entryName, RegistryValueKind.String, null) as string;
        }

        /// <summary>
        /// Gets the string value of an existing sub-key or returns a default value if the key
        /// does not exist.
        /// </summary>
        /// <param name="entryName">The name of the registry entry to get</param>
        /// <param name="defaultValue">The value to return if no value has been set for the entry</param>
        /// <returns>The value of the entry</returns>
        /// <exception cref="ArgumentNullException">Thrown if the entryName parameter is null</exception>
        public string GetStringEntry(string entryName, string defaultValue)
        {
            return GetRegistryEntry(entryName, RegistryValueKind.String, defaultValue) as string;
        }

        /// <summary>
        /// Gets the DWORD value of an existing sub-key.
        /// </summary>
        /// <param name="entryName">The name of the registry entry to get</param>
        /// <returns>The value of the entry</returns>
        /// <exception cref="EuemRegistryEntryMissingException">Thrown if the entry does not exist</exception>
        /// <exception cref="ArgumentNullException">Thrown if the entryName parameter is null</exception>
        public uint GetDwordEntry(string entryName)
        {
            object result = GetRegistryEntry(entryName, RegistryValueKind.DWord, null);
            // A DWORD value comes back as an int. The unchecked cast to uint keeps the bit
            // pattern, so -1 becomes 4294967295.
            return (uint)Convert.ToInt32(result, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets the DWORD value of an existing sub-key or returns a default value if the key
        /// does not exist.
        /// </summary>
        /// <param name="entryName">The name of the registry entry to get</param>
        /// <param name="defaultValue">The value to return if no value has been set for the entry</param>
        /// <returns>The value of the entry</returns>
        /// <exception cref="ArgumentNullException">Thrown if the entryName parameter is null</exception>
        public uint GetDwordEntry(string entryName, uint defaultValue)
        {
            // The default is stored as an int so that it converts the same way a real DWORD value
            // would. Values above int.MaxValue become negative here, but the cast back to uint
            // restores them.
            int defaultValueInt = (int)defaultValue;
            object result = GetRegistryEntry(entryName, RegistryValueKind.DWord, defaultValueInt);
            return (uint)Convert.ToInt32(result, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gets a collection of sub-key names.
        /// </summary>
        public ICollection<string> SubKeys
        {
            get
            {
                // When the base key could not be opened, this returns an empty list rather than
                // null.
                if (baseKey == null)
                {
                    return new string[0];
                }
                return baseKey.GetSubKeyNames();
            }
        }

        /// <summary>
        /// Opens a sub key.
        /// </summary>
        /// <param name="subkeyName">The name of the sub key</param>
        /// <returns>An object of type ISemsRegistryAccessor for the sub key, or null if the key does not exist</returns>
        public ISemsRegistryAccessor OpenSubKey(string subkeyName)
        {
            trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.NotMetricRelated, "Obtaining registry subkey called {0}", subkeyName);
            if (subkeyName == null)
            {
                throw new ArgumentNullException("subkeyName", "The subkeyName parameter may not be null.");
            }
            if (baseKey == null)
            {
                return null;
            }
            RegistryKey subKey = baseKey.OpenSubKey(subkeyName);
            if (subKey == null)
            {
                return null;
            }
            // The subkey accessor shares this trace and owns the opened key, which it closes when
            // it is disposed.
            return new RegistryAccess(trace, subKey);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the system resources used by this class.
        /// </summary>
        public void Dispose()
        {
            // The disposed flag makes a second Dispose a no-op, so the key is closed only once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the system resources used by this class.
        /// </summary>
        /// <param name="disposing">Whether this is an explicit dtor call or not</param>
        protected virtual void Dispose(bool disposing)
        {
            if (baseKey != null)
            {
                baseKey.Close();
            }
        }

        #endregion
    }
}
