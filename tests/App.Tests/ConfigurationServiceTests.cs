/*
 * Drives ConfigurationService through its file on disk. A missing file is replaced by saved
 * defaults built from folders found on the machine, and unreadable JSON yields an empty config
 * while the file is left as it was. Save normalizes paths before writing them, and a config pushed
 * through the terminal's handler lands both in memory and on disk. Every service here comes from
 * Fakes, so all tests share one config file and rely on the serial test run.
 */
using System;
using System.IO;
using App.Models.Config;
using Xunit;

namespace App.Tests
{
    public class ConfigurationServiceTests
    {
        [Fact]
        public void AMissingFileGetsASavedDefaultWithTheFoundFolders()
        {
            // The ProgramFiles variable is pointed at a fresh temp folder so the default search
            // sees the Plugins folder created below it.
            var programFiles = Path.Combine(Path.GetTempPath(), "ProgramFiles-" + Guid.NewGuid());
            var plugins = Directory.CreateDirectory(Path.Combine(programFiles, "iiko", "iikoRMS", "Front.Net", "Plugins")).FullName;
            var cashServer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer");
            Directory.CreateDirectory(cashServer);
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            // Deleting the config first forces Get down the missing-file path; File.Delete does
            // nothing if the file is already gone.
            File.Delete(Fakes.ConfigFile);
            try
            {
                var config = Fakes.NewConfigurationService().Get();

                Assert.Equal(plugins, config.IikoPluginsFolderPath);
                Assert.Equal(cashServer, config.IikoCashServerFolderPath);
                Assert.True(config.HotUpdate);
                Assert.Contains("CashServer", File.ReadAllText(Fakes.ConfigFile));
            }
            finally
            {
                // Setting the variable to null removes it from this process. The cash server
                // folder is deleted without recursion, so only that empty leaf goes.
                Environment.SetEnvironmentVariable("ProgramFiles", null);
                Directory.Delete(programFiles, true);
                Directory.Delete(cashServer);
            }
        }

        [Fact]
        public void InvalidJsonGivesAnEmptyConfigAndLeavesTheFile()
        {
            File.WriteAllText(Fakes.ConfigFile, "{ not json");

            var config = Fakes.NewConfigurationService().Get();

            Assert.Null(config.OrganizationKey);
            // HotUpdate is false here, unlike the true value of the missing-file case, so a parse
            // failure does not fall back to those defaults.
            Assert.False(config.HotUpdate);
            Assert.Equal("{ not json", File.ReadAllText(Fakes.ConfigFile));
        }

        [Fact]
        public void SaveStoresNormalizedPathsAndTheNextGetReadsThem()
        {
            var service = Fakes.NewConfigurationService();
            service.Get();

            // The plugins path loses its surrounding spaces, its quotes and its trailing slash,
            // and the all-blank cash server path is stored as null.
            service.Save(new UpdaterConfig { IikoPluginsFolderPath = " \"/opt/iiko/Plugins/\" ", IikoCashServerFolderPath = "  " });

            Assert.Equal("/opt/iiko/Plugins", service.Get().IikoPluginsFolderPath);
            Assert.Null(service.Get().IikoCashServerFolderPath);
            Assert.Contains("\"/opt/iiko/Plugins\"", File.ReadAllText(Fakes.ConfigFile));
        }

        [Fact]
        public void AConfigPushedFromTheCloudIsSaved()
        {
            var terminal = new FakeTerminal();
            var service = Fakes.NewConfigurationService(terminal);
            service.Get();

            // Calling the handler simulates a cloud push. The second service reads only the file,
            // so its result shows the push was saved, and the key is also sent back as the
            // Organization.Key attribute.
            terminal.ConfigHandler(new UpdaterConfig { OrganizationKey = "pushed" });

            Assert.Equal("pushed", service.Get().OrganizationKey);
            Assert.Equal("pushed", Fakes.NewConfigurationService().Get().OrganizationKey);
            Assert.Contains(terminal.Attributes, attribute => attribute.Key == "Organization.Key" && attribute.Value == "pushed");
        }
    }
}
