/*
 * Builds the log file header for the current log path and checks that it lists values from the
 * saved config and the device hash, or says that the config file is missing.
 */
using System.IO;
using App.Models.Config;
using App.Services;
using Xunit;

namespace App.Tests
{
    public class LogFileHeaderProviderTests
    {
        private readonly DeviceTokenService _deviceTokenService = new DeviceTokenService(new RegistryService());

        /// <summary>
        /// A new provider is built for each header, so nothing is carried between calls.
        /// </summary>
        private string BuildHeader() =>
            new LogFileHeaderProvider(Fakes.Paths, new DateTimeService(), _deviceTokenService).BuildHeader(Fakes.Paths.CurrentLogFilePath);

        [Fact]
        public void TheHeaderHoldsTheConfigSectionAndTheDeviceHash()
        {
            Fakes.NewConfigurationService().Save(new UpdaterConfig { OrganizationKey = "org", IikoPluginsFolderPath = "/opt/Plugins" });

            var header = BuildHeader();

            Assert.Contains("Config OrganizationKey: org", header);
            Assert.Contains("Plugins folder: /opt/Plugins", header);
            // The expected hash comes from the same DeviceTokenService, so both sides read the
            // same stored key.
            Assert.Contains("DeviceHash: " + _deviceTokenService.GetDeviceHash(), header);
        }

        [Fact]
        public void AMissingConfigFileIsSaidSo()
        {
            File.Delete(Fakes.ConfigFile);

            Assert.Contains("Config: (file not found)", BuildHeader());
        }
    }
}
