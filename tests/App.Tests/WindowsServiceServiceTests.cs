using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using App.Models.Config;
using App.Services;
using App.Services.WindowsService;
using Clients.UpdateSystem.Models;
using Xunit;

namespace App.Tests
{
    public class WindowsServiceServiceTests : IDisposable
    {
        private readonly UpdateServer _server = new UpdateServer();
        private readonly FakeDevice _device = new FakeDevice { Guid = Guid.NewGuid() };
        private readonly WindowsServicePathService _pathService = new WindowsServicePathService(Fakes.Paths);
        private readonly ConfigurationService _configurationService = Fakes.NewConfigurationService();
        private readonly WindowsServiceService _service;

        public WindowsServiceServiceTests()
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip's directory is written, so ToArray runs only after the inner block.
            using var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntryFromFile(Fakes.VersionedExe, "Service.exe");
            }

            // The version file and the zip named after that version sit under services/svc/, the
            // Path the manifest gives.
            _server.Files["services/svc/1.0.0.0.zip"] = zip.ToArray();
            _server.Set("services/svc/version", "1.0.0.0");
            var client = Fakes.NewComponentClient(_server.Url);
            _service = new WindowsServiceService(_pathService, new UpdateManifestService(client, _configurationService, Fakes.NewCache(), Fakes.Log),
                new ZipArchiveService(Fakes.Log), client, new CmdService(Fakes.Log), _device, Fakes.Log);
            SetManifest("Svc", false);
            Directory.CreateDirectory(_pathService.WindowsServicesPath);
            // Removing existing service folders makes every test start from an uninstalled
            // service.
            Directory.GetDirectories(_pathService.WindowsServicesPath).ToList().ForEach(folder => Directory.Delete(folder, true));
            Fakes.TakeCmdLog();
        }

        public void Dispose() => _server.Dispose();

        private void SetManifest(string serviceName, bool delete) =>
            _configurationService.Save(new UpdaterConfig
            {
                UpdateManifest = new UpdateManifest
                {
                    WindowsServices = new[] { new WindowsService { Path = "services/svc/", ServiceName = serviceName, Delete = delete } }.ToList()
                }
            });

        [Fact]
        public void ANewVersionIsDownloadedUnzippedInstalledAndStarted()
        {
            _service.InstallWindowsServices("org");

            Assert.Equal("1.0.0.0", _service.GetInstalledVersion("Svc"));
            var lines = Fakes.TakeCmdLog();
            // A new version gives two commands in order: registering the exe with InstallUtil,
            // then starting the service with Sc.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith($"InstallUtil.exe \"{_pathService.GetWindowsServiceExePath("Svc")}\"", lines[0]);
            Assert.Equal("Sc start \"Svc\"", lines[1]);
        }

        [Fact]
        public void TheSameVersionIsOnlyStarted()
        {
            _service.InstallWindowsServices("org");
            Fakes.TakeCmdLog();

            _service.InstallWindowsServices("org");

            Assert.Equal(new[] { "Sc start \"Svc\"" }, Fakes.TakeCmdLog());
        }

        [Fact]
        public void NothingStartsWhileTheDeviceGuidIsEmptyOrTheNameIsUnsafe()
        {
            _device.Guid = Guid.Empty;
            _service.InstallWindowsServices("org");
            _device.Guid = Guid.NewGuid();
            SetManifest("Svc&calc", false);
            _service.InstallWindowsServices("org");

            // Neither run sends a start command: the first has an empty device GUID, and the
            // second has a name containing &. The files of the second run are still installed, as
            // its version shows.
            Assert.DoesNotContain(Fakes.TakeCmdLog(), line => line.StartsWith("Sc start"));
            Assert.Equal("1.0.0.0", _service.GetInstalledVersion("Svc&calc"));
        }

        [Fact]
        public void AServiceMarkedDeleteIsUninstalledAndItsFolderRemoved()
        {
            _service.InstallWindowsServices("org");
            Fakes.TakeCmdLog();
            SetManifest("Svc", true);

            // With delete now set in the manifest, DeleteWindowsServices acts on the Svc installed
            // above.
            _service.DeleteWindowsServices("org");

            Assert.EndsWith($"\"{_pathService.GetWindowsServiceExePath("Svc")}\" /uninstall", Assert.Single(Fakes.TakeCmdLog()));
            Assert.False(Directory.Exists(_pathService.GetWindowsServicePath("Svc")));
        }
    }
}
