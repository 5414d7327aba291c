/*
 * Registry reads and writes by key and value name, either as strings or as objects with a
 * RegistryValueKind.
 */
using Microsoft.Win32;

namespace App.Interfaces
{
    public interface IRegistryService
    {
        string Read(string key, string value);

        object Read(string key, object value);

        void Write(string key, string value);

        void Write(string key, object value, RegistryValueKind kind);
    }
}
