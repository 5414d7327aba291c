/*
 * Checks that the device hash rests on a stored DeviceKey. A key seeded as Guid.Empty is replaced
 * once with a new GUID, and a second service over a fresh RegistryService reads that same key and
 * yields the same hash.
 */
using System;
using App.Services;
using Xunit;

namespace App.Tests
{
    public class DeviceTokenServiceTests
    {
        [Fact]
        public void TheDeviceKeyIsCreatedOnceAndTheHashStaysTheSame()
        {
            var registryService = new RegistryService();
            registryService.Write("DeviceKey", Guid.Empty.ToString());

            var hash = new DeviceTokenService(registryService).GetDeviceHash();
            var key = registryService.Read("DeviceKey", "");

            Assert.NotEqual(Guid.Empty, Guid.Parse(key));
            Assert.Equal(hash, new DeviceTokenService(new RegistryService()).GetDeviceHash());
            Assert.Equal(key, registryService.Read("DeviceKey", ""));
        }
    }
}
