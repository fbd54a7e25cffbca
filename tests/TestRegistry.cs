/*
 * Gives tests exclusive control of a set of machine-wide registry keys by deleting them on
 * creation and again on disposal.
 */
using Microsoft.Win32;
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Tests
{
    /// <summary>
    /// Writes values under HKEY_LOCAL_MACHINE and deletes the keys it wrote when disposed.
    /// </summary>
    sealed class TestRegistry : IDisposable
    {
        readonly string[] _keys;

        public TestRegistry(params string[] keys)
        {
            _keys = keys;
            // Deleting first clears values left by an earlier run; the false argument makes a
            // missing key no error.
            Dispose();
        }

        public void Set(string key, string name, object value)
        {
            // Missing keys are created before the value is written.
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
            {
                created.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            foreach (string key in _keys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}
