using System;
using Microsoft.Win32;

namespace EnablerRegLookUp
{
    /// <summary>
    /// Access rights for opening a registry key, with their Windows values.
    /// </summary>
    public enum REGOPTIONS
    {
        KEY_READ = 0x20019
    }

    /// <summary>
    /// A registry key opened in an explicit 64-bit or 32-bit registry view.
    /// </summary>
    public class RegistryKeyX : IDisposable
    {
        RegistryKey m_key = null;

        RegistryKeyX(RegistryKey key)
        {
            m_key = key;
        }

        public static RegistryKeyX LocalMachine64
        {
            get
            {
                return new RegistryKeyX(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
            }
        }

        public static RegistryKeyX LocalMachine32
        {
            get
            {
                return new RegistryKeyX(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32));
            }
        }

        /// <summary>
        /// Returns null when the key does not exist.
        /// </summary>
        public RegistryKeyX OpenSubKey(string name, REGOPTIONS options)
        {
            RegistryKey key = m_key.OpenSubKey(name, RegistryKeyPermissionCheck.ReadSubTree, (System.Security.AccessControl.RegistryRights)options);
            return null == key ? null : new RegistryKeyX(key);
        }

        public string[] GetSubKeyNames()
        {
            return m_key.GetSubKeyNames();
        }

        public object GetValue(string name)
        {
            return m_key.GetValue(name);
        }

        public void Dispose()
        {
            m_key.Dispose();
        }
    }
}
