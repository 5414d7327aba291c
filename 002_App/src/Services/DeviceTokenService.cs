/*
 * Produces a device identifier as the Base64 SHA-256 hash of a GUID kept in the registry under
 * "DeviceKey", creating and storing a new GUID on first use. GetDeviceHash takes this registry
 * route; the WMI helpers read BIOS or disk serial numbers through one shared query method.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using App.Interfaces;

namespace App.Services
{
    public class DeviceTokenService : IDeviceTokenService
    {
        private readonly IRegistryService _registryService;

        public DeviceTokenService(IRegistryService registryService)
        {
            _registryService = registryService;
        }

        public string GetDeviceHash()
        {
            return GetDeviceHashByRegistry();
        }

        private string GetDeviceHashByRegistry()
        {
            var deviceId = GetRegestryKey();

            var bytes = Encoding.UTF8.GetBytes(deviceId);

            // SHA-256 gives 32 bytes, which Base64 encodes as 44 characters ending in one '='; the
            // same GUID text always yields the same hash.
            return Convert.ToBase64String(new SHA256Managed().ComputeHash(bytes));
        }

        private string GetDeviceHashByBIOSS()
        {
            var deviceId = GetBIOSSerialNumber();

            var bytes = Encoding.UTF8.GetBytes(deviceId);

            return Convert.ToBase64String(new SHA256Managed().ComputeHash(bytes));
        }


        internal string GetBIOSSerialNumber()
        {
            var queryString = "SELECT SerialNumber FROM Win32_BIOS";

            return GetSerialNumber(queryString);
        }

        [Obsolete("Не безопасно цепляться, есть кейсы неудачного получения.")]
        internal string GetDiskDriveSerialNumber()
        {
            var queryString = "SELECT SerialNumber FROM Win32_DiskDrive WHERE MediaType='Fixed hard disk media'";

            return GetSerialNumber(queryString);
        }

        internal string GetSerialNumber(string queryString)
        {
            var searcher = new ManagementObjectSearcher(queryString);
            var serNo = searcher
                .Get()
                .OfType<ManagementObject>()
                .FirstOrDefault();

            // Only the first object the query returns is used; an empty result throws rather than
            // returning a value.
            if (serNo != null)
            {
                return serNo["SerialNumber"].ToString();
            }

            throw new Exception("Unable to generate device ID");
        }

        internal string GetRegestryKey()
        {
            try
            {
                var path = "DeviceKey";
                var value = _registryService.Read(path, Guid.Empty.ToString());
                // The Guid.Empty text is the read default, so a missing value is told apart from a
                // stored one; the new GUID is written back so later calls return the same value.
                if (value == Guid.Empty.ToString())
                {
                    value = Guid.NewGuid().ToString();
                    _registryService.Write(path, value);
                }

                return value;
            }
            catch (Exception)
            {
                // Any registry exception yields the Guid.Empty text, and the hash is then computed
                // from that fixed string.
                return Guid.Empty.ToString();
            }
        }
    }
}
