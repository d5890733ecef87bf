/*
 * Sets a registry value for the length of a test and restores the value found before when
 * disposed.
 */
using System;
using Microsoft.Win32;

namespace CadLib5d.Tests
{
    /// <summary>A registry value set for a test (null: removed); what was there is put back.</summary>
    internal sealed class RegistryValue : IDisposable
    {
        private readonly RegistryKey _root;
        private readonly string _key, _name;
        private readonly object _previous;

        public RegistryValue(RegistryKey root, string key, string name, string value)
        {
            _root = root;
            _key = key;
            _name = name;
            // CreateSubKey opens the key, or creates it if missing, and the old value is read
            // before it is overwritten.
            using (var k = root.CreateSubKey(key))
            {
                _previous = k.GetValue(name);
                Set(k, value);
            }
        }

        private void Set(RegistryKey key, object value)
        {
            // A null value deletes the entry. The false argument keeps DeleteValue from throwing
            // when the entry is absent.
            if (value == null)
                key.DeleteValue(_name, false);
            else
                key.SetValue(_name, value);
        }

        public void Dispose()
        {
            // If no value existed before, _previous is null and the entry is deleted again.
            using (var k = _root.CreateSubKey(_key))
                Set(k, _previous);
        }
    }
}
