/*
 * Builds the real container and resolves every typed service of every registration, so a
 * dependency that cannot be resolved anywhere fails the test.
 */
using System.Linq;
using Autofac;
using Autofac.Core;
using Clients.UpdateSystem.Models;
using Xunit;

namespace App.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ContainerResolvesEveryServiceItRegisters()
        {
            // Both URLs point at loopback port 9; the test only builds and resolves and makes no
            // requests of its own.
            using var container = Program.BuildContainer(new UpdaterSettings { BaseUrl = "http://127.0.0.1:9/", StandbyBaseUrl = "http://127.0.0.1:9/" });

            var services = container.ComponentRegistry.Registrations
                .SelectMany(registration => registration.Services)
                .OfType<TypedService>()
                .ToList();

            // This is checked first so the loop below is known to cover this watcher.
            Assert.Contains(services, service => service.ServiceType == typeof(App.Services.IikoPluginsFolderWatcherService));
            foreach (var service in services)
            {
                Assert.NotNull(container.ResolveService(service));
            }
        }
    }
}
