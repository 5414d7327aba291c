// Stand-in for the cloud terminal SDK's device service: reads the device GUID from the context file.
using System;
using System.IO;
using System.Linq;
using Terminal.Sdk.Interfaces;

namespace Terminal.Sdk
{
    public class DeviceService : IDeviceService
    {
        internal static string DataFolderPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VersionControl", "data");

        /// <summary>
        /// The first 16 bytes of the context file; Guid.Empty while the file is missing or short.
        /// </summary>
        public Guid TryGetDeviceGuid()
        {
            try
            {
                var bytes = File.ReadAllBytes(Path.Combine(DataFolderPath, "context"));
                return bytes.Length < 16 ? Guid.Empty : new Guid(bytes.Take(16).ToArray());
            }
            catch (IOException)
            {
                return Guid.Empty;
            }
        }
    }
}
