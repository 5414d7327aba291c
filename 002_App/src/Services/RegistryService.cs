/*
 * Reads and writes named values under one fixed subkey of HKEY_LOCAL_MACHINE. Both reads and
 * writes first create the parent keys if they are absent, so even a read needs rights to create
 * keys there.
 */
using App.Interfaces;
using Microsoft.Win32;
using System;

namespace App.Services
{
    public class RegistryService : IRegistryService
    {
        public RegistryService()
        {
        }

        /// <summary>
        /// Returns null when the stored value is not a string, or when it is absent and the default
        /// given is null.
        /// </summary>
        public string Read(string key, string value)
        {
            return Read(key, (object)value) as string;
        }

        public object Read(string key, object value)
        {
            object result = null;

            using (var baseKey = Registry.LocalMachine)
            {
                // CreateSubKey opens an existing key or creates a missing one. These two calls
                // make sure each level of the path exists before the writable subkey is opened.
                baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node").Dispose();
                baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node\BraleRia", true).Dispose();

                using (var softKey = baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node\BraleRia\UpdateSystem", true))
                {
                    // When no value named key exists, GetValue returns the value argument
                    // unchanged, so that argument serves as the default.
                    result = softKey.GetValue(key, value);

                    softKey.Flush();
                }

                baseKey.Flush();
            }

            return result;
        }

        public void Write(string key, string value)
        {
            Write(key, (object)value, RegistryValueKind.String);
        }

        /// <summary>
        /// The kind sets how the value is stored. For example, RegistryValueKind.DWord expects an
        /// int-compatible value, and SetValue throws if the value does not fit the kind.
        /// </summary>
        public void Write(string key, object value, RegistryValueKind kind)
        {
            using (var baseKey = Registry.LocalMachine)
            {
                baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node").Dispose();
                baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node\BraleRia", true).Dispose();

                using (var softKey = baseKey.CreateSubKey(@"SOFTWARE\WOW6432Node\BraleRia\UpdateSystem", true))
                {
                    softKey.SetValue(key, value, kind);

                    softKey.Flush();
                }

                baseKey.Flush();
            }
        }
    }
}
