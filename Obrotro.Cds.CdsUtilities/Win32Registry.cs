/*
 * Implements IRegistry over the Windows registry. Each root hive is exposed as an IRegistryKey
 * wrapper that is created on first access and then reused. The value helpers forward directly to
 * the static Microsoft.Win32.Registry methods. Dispose releases whichever wrappers have been
 * created so far.
 */
using System;
using Microsoft.Win32;


namespace Obrotro.Cds.CdsUtilities
{
    /// <summary>
    /// A key returned by a hive property is the cached instance, so disposing it anywhere but here
    /// leaves the cache holding a disposed object that later reads return again.
    /// </summary>
    public class Win32Registry : IRegistry, IDisposable
    {
        #region private member variables

        /// <summary>
        /// Each field stays null until its property is first read and is reset to null by Dispose.
        /// </summary>
        private IRegistryKey classesRoot;
        private IRegistryKey currentConfig;
        private IRegistryKey currentUser;
        private IRegistryKey dynamicData;
        private IRegistryKey localMachine;
        private IRegistryKey performanceData;
        private IRegistryKey users;
        #endregion

        #region public properties

        /// <summary>
        /// Every hive property follows the same pattern: it creates the wrapper for the matching
        /// RegistryRoot once, stores it, and returns the stored one on later reads.
        /// </summary>
        public IRegistryKey ClassesRoot
        {
            get
            {
                if (this.classesRoot == null)
                {
                    this.classesRoot = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.ClassesRoot);
                }
                return this.classesRoot;
            }
        }

        public IRegistryKey CurrentConfig
        {
            get
            {
                if (this.currentConfig == null)
                {
                    this.currentConfig = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentConfig);
                }
                return this.currentConfig;
            }
        }

        public IRegistryKey CurrentUser
        {
            get
            {
                if (this.currentUser == null)
                {
                    this.currentUser = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.CurrentUser);
                }
                return this.currentUser;
            }
        }

        /// <summary>
        /// Named DynData but backed by the dynamicData field and RegistryRoot.DynamicData.
        /// </summary>
        public IRegistryKey DynData
        {
            get
            {
                if (this.dynamicData == null)
                {
                    this.dynamicData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.DynamicData);
                }
                return this.dynamicData;
            }
        }

        public IRegistryKey LocalMachine
        {
            get
            {
                if (this.localMachine == null)
                {
                    this.localMachine = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.LocalMachine);
                }
                return this.localMachine;
            }
        }

        public IRegistryKey PerformanceData
        {
            get
            {
                if (this.performanceData == null)
                {
                    this.performanceData = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.PerformanceData);
                }
                return this.performanceData;
            }
        }

        public IRegistryKey Users
        {
            get
            {
                if (this.users == null)
                {
                    this.users = new Win32RegistryKey(Win32RegistryKey.RegistryRoot.Users);
                }
                return this.users;
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// keyName is a full path that begins with a hive name, such as
        /// HKEY_LOCAL_MACHINE\Software. These helpers open keys through Registry directly and never
        /// touch the cached wrappers.
        /// </summary>
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue);
        }

        public void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }

        /// <summary>
        /// Passes valueKind through, so the caller sets the stored registry type instead of letting
        /// it be inferred from the value's runtime type.
        /// </summary>
        public void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind)
        {
            Registry.SetValue(keyName, valueName, value, valueKind);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// With disposing false, nothing is released. Each created wrapper is disposed and its
        /// field cleared, so calling Dispose twice is harmless and a property read after Dispose
        /// builds a fresh wrapper.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.classesRoot != null)
                {
                    classesRoot.Dispose();
                    classesRoot = null;
                }
                
                if (this.currentConfig != null)
                {
                    currentConfig.Dispose();
                    currentConfig = null;
                }
                
                if (this.currentUser != null)
                {
                    currentUser.Dispose();
                    currentUser = null;
                }
                
                if (this.dynamicData != null)
                {
                    dynamicData.Dispose();
                    dynamicData = null;
                }
                
                if (this.localMachine != null)
                {
                    localMachine.Dispose();
                    localMachine = null;
                }
                
                if (this.performanceData != null)
                {
                    performanceData.Dispose();
                    performanceData = null;
                }
                
                if (this.users != null)
                {
                    users.Dispose();
                    users = null;
                }
            }
        }
        #endregion
    }
}
