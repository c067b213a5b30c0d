// Stand-in for the maker's registry abstraction Lleap.Common.Abstractions (outside code that can't be
// had): a thin wrapper over Microsoft.Win32.Registry.
using System;
using Microsoft.Win32;

namespace Lleap.Common.Abstractions
{
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey OpenSubKey(string name, bool writable);
        /// <summary>Creates or opens the subkey, always writable, as its callers write to it.</summary>
        IRegistryKey CreateSubKey(string name, bool notUsed);
        object GetValue(string name, object defaultValue);
        void SetValue(string name, object value);
        void DeleteValue(string name, bool throwOnMissingValue);
        void DeleteSubKey(string name, bool throwOnMissingSubKey);
        string[] GetSubKeyNames();
    }

    public static class RegistryAccessor
    {
        public static IRegistryKey CurrentUser => new RegistryKeyWrapper(Registry.CurrentUser);

        public static IRegistryKey LocalMachine => new RegistryKeyWrapper(Registry.LocalMachine);

        /// <summary>Reads a value by the key's full name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...</summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue);
        }

        private class RegistryKeyWrapper : IRegistryKey
        {
            private readonly RegistryKey _key;

            public RegistryKeyWrapper(RegistryKey key) { _key = key; }

            private static IRegistryKey Wrap(RegistryKey key) => key == null ? null : new RegistryKeyWrapper(key);

            public IRegistryKey OpenSubKey(string name, bool writable) => Wrap(_key.OpenSubKey(name, writable));

            public IRegistryKey CreateSubKey(string name, bool notUsed) => Wrap(_key.CreateSubKey(name));

            public object GetValue(string name, object defaultValue) => _key.GetValue(name, defaultValue);

            public void SetValue(string name, object value) => _key.SetValue(name, value);

            public void DeleteValue(string name, bool throwOnMissingValue) => _key.DeleteValue(name, throwOnMissingValue);

            public void DeleteSubKey(string name, bool throwOnMissingSubKey) => _key.DeleteSubKey(name, throwOnMissingSubKey);

            public string[] GetSubKeyNames() => _key.GetSubKeyNames();

            public void Dispose() => _key.Dispose();
        }
    }
}
