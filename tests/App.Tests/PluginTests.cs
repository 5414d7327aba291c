/*
 * Checks plugin processes and paths. A host process running from a plugin's folder is found by
 * that folder's name and killed, while another plugin name finds nothing. With no plugins folder
 * configured, no plugin path is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.Models.Config;
using App.Services.Plugin;
using Xunit;

namespace App.Tests
{
    public class PluginTests
    {
        [Fact]
        public void ARunningHostOfThePluginIsFoundAndKilledAndAnotherPluginIsNot()
        {
            var pluginFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "PluginA")).FullName;
            var host = Path.Combine(pluginFolder, "Resto.Front.Api.Host");
            // Copying /bin/sleep under the host's file name gives a real process with that name
            // inside PluginA's folder; this needs a Unix-like system.
            File.Copy("/bin/sleep", host);
            using var process = Process.Start(host, "30");
            var service = new PluginProcessService(Fakes.Log);

            Assert.False(service.IsRun("PluginB"));
            Assert.Equal(process.Id, service.GetProcessId("PluginA"));

            service.KillProcessAndWaitExit("PluginA");

            // WaitForExit gives the kill up to 5 seconds to take effect.
            Assert.True(process.WaitForExit(5000));
            Assert.False(service.IsRun("PluginA"));
        }

        [Fact]
        public void NoPluginPathWhileThePluginsFolderIsNotSet()
        {
            var configurationService = Fakes.NewConfigurationService();
            configurationService.Save(new UpdaterConfig());

            Assert.Null(new PluginPathService(Fakes.Paths, configurationService).GetPluginPath("PluginA"));
        }
    }
}
