/*
 * Checks where UpdateManifestService gets its manifest and how it splits it. A manifest in the
 * saved config is used instead of the server's, and the server's file is fetched from the
 * organization's path. Entries are split by their delete flag, and the system plugin is added once
 * to the plugins to install. The config's organization key replaces the one passed in, and a
 * failed fetch gives empty lists without being cached.
 */
using System;
using System.Linq;
using App.Models.Config;
using App.Services;
using Clients.UpdateSystem.Models;
using Xunit;

namespace App.Tests
{
    public class UpdateManifestServiceTests : IDisposable
    {
        /// <summary>
        /// The manifest holds two plugins and two services with one of each marked delete, so each
        /// of the four lists gets exactly one entry from the file.
        /// </summary>
        private const string Manifest = "{\"iiko_plugins\": [{\"key\": \"P\", \"delete\": false}, {\"key\": \"Q\", \"delete\": true}], " +
                                        "\"services\": [{\"service_name\": \"A\", \"delete\": false}, {\"service_name\": \"B\", \"delete\": true}]}";

        private readonly UpdateServer _server = new UpdateServer();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Saving replaces the shared config file, so each service reads only the config given
        /// here; its cache is new as well.
        /// </summary>
        private UpdateManifestService NewService(UpdaterConfig config)
        {
            var configurationService = Fakes.NewConfigurationService();
            configurationService.Save(config);
            return new UpdateManifestService(Fakes.NewComponentClient(_server.Url), configurationService, Fakes.NewCache(), Fakes.Log);
        }

        [Fact]
        public void AManifestInTheConfigWins()
        {
            _server.Set("organizations/org-config/update_manifest.json", Manifest);
            var service = NewService(new UpdaterConfig
            {
                OrganizationKey = "org-config",
                UpdateManifest = new UpdateManifest { WindowsServices = new[] { new WindowsService { ServiceName = "Local" } }.ToList() }
            });

            Assert.Equal("Local", service.GetWindowsServicesToInstall("org-config").Single().ServiceName);
        }

        [Fact]
        public void AServerManifestIsSplitByDeleteAndGetsTheSystemPluginOnce()
        {
            _server.Set("organizations/org-split/update_manifest.json", Manifest);
            var service = NewService(new UpdaterConfig());

            // The first call is made so that the second can show the system plugin is not appended
            // again on a repeat call.
            service.GetPluginsToInstall("org-split");
            Assert.Equal(new[] { "P", "Braleria.System" }, service.GetPluginsToInstall("org-split").Select(plugin => plugin.Key));
            Assert.Equal("Q", service.GetPluginsToUninstall("org-split").Single().Key);
            Assert.Equal("A", service.GetWindowsServicesToInstall("org-split").Single().ServiceName);
            Assert.Equal("B", service.GetWindowsServicesToUninstall("org-split").Single().ServiceName);
        }

        [Fact]
        public void TheConfigsOrganizationKeyOverridesTheArgument()
        {
            _server.Set("organizations/org-own/update_manifest.json", Manifest);

            // The argument is other, yet only the file under org-own is served, so the config's
            // key decides the URL.
            Assert.Equal("A", NewService(new UpdaterConfig { OrganizationKey = "org-own" }).GetWindowsServicesToInstall("other").Single().ServiceName);
        }

        [Fact]
        public void AFailedResponseGivesEmptyListsAndIsNotCached()
        {
            var service = NewService(new UpdaterConfig());

            // Nothing is served yet, so the 404 gives empty lists. Once the file is set, the same
            // service returns it, which shows the failure was not kept in its cache.
            Assert.Empty(service.GetWindowsServicesToInstall("org-late"));
            Assert.Empty(service.GetPluginsToUninstall("org-late"));

            _server.Set("organizations/org-late/update_manifest.json", Manifest);
            Assert.Equal("A", service.GetWindowsServicesToInstall("org-late").Single().ServiceName);
        }
    }
}
