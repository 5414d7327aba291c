// Stand-in for Windows' WMI (System.Management): Win32_Process lists this machine's processes from
// /proc; every other class gives an empty collection.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property gives null in this stub; System.Management throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(string className)
        {
            _objects = className == "Win32_Process" ? ReadProcesses().ToList() : new List<ManagementObject>();
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose()
        {
        }

        private static IEnumerable<ManagementObject> ReadProcesses()
        {
            foreach (var folder in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(folder), out var processId))
                {
                    continue;
                }

                string[] words;
                try
                {
                    words = File.ReadAllText(Path.Combine(folder, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    continue;
                }

                if (words.Length == 0)
                {
                    continue;
                }

                // ProcessId is boxed as int here, while WMI gives Win32_Process.ProcessId as
                // UInt32, so a cast to uint fails.
                yield return new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = Path.GetFileName(words[0]),
                    ["ProcessId"] = processId,
                    ["CommandLine"] = string.Join(" ", words)
                });
            }
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _path;

        public ManagementClass(string path)
        {
            _path = path;
        }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(_path);

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        /// <summary>
        /// Only the class after FROM is used; a WHERE clause is ignored, whereas WMI filters by it.
        /// </summary>
        public ManagementObjectCollection Get() =>
            new ManagementObjectCollection(Regex.Match(_queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value);
    }
}
