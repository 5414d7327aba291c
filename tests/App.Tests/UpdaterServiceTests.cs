/*
 * Exercises UpdaterService against the real path layout. It covers downloading the components
 * updater exe to its path and a fetch with no data throwing FileNotFoundException. It also covers
 * uninstalling and deleting the updater exe through the command stub, and reading installed
 * versions from exe file versions.
 */
using System.Diagnostics;
using System.IO;
using App.Services;
using App.Services.Updater;
using Xunit;

namespace App.Tests
{
    public class UpdaterServiceTests
    {
        private readonly UpdaterService _updaterService = new UpdaterService(Fakes.Paths, new CmdService(Fakes.Log), Fakes.Log);

        public UpdaterServiceTests()
        {
            _updaterService.CreateAllNeedFolders();
        }

        [Fact]
        public void ALoadedExeIsWrittenWhereThePathServiceSays()
        {
            using var server = new UpdateServer();
            server.Set("organizations/elnoren/updater/Services.ComponentsUpdater.exe", "exe");

            _updaterService.LoadComponentUpdaterExe(Fakes.NewComponentClient(server.Url));

            Assert.Equal("exe", File.ReadAllText(Fakes.Paths.ComponentsUpdaterExePath));
        }

        [Fact]
        public void NoDataThrowsFileNotFound()
        {
            // The client is pointed at loopback port 9, where no UpdateServer of this test
            // listens, so the download gets no data.
            var unreachable = Fakes.NewComponentClient("http://127.0.0.1:9/");

            Assert.Throws<FileNotFoundException>(() => _updaterService.LoadUpdaterPackagesZip(unreachable));
        }

        [Fact]
        public void KillAndDeleteSendsTheUninstallCommandAndDeletesTheFile()
        {
            File.WriteAllText(Fakes.Paths.UpdaterExePath, "old");
            // Clearing the log first leaves only the command sent by the call under test.
            Fakes.TakeCmdLog();

            _updaterService.KillAndDeleteUpdaterProcess();

            Assert.EndsWith($"\"{Fakes.Paths.UpdaterExePath}\" /uninstall", Assert.Single(Fakes.TakeCmdLog()));
            Assert.False(File.Exists(Fakes.Paths.UpdaterExePath));
        }

        [Fact]
        public void InstalledVersionsComeFromFileVersion()
        {
            File.Copy(Fakes.VersionedExe, Fakes.Paths.UpdaterExePath, true);
            // With the components updater exe removed its version is null, while the copied exe
            // reports its own FileVersion.
            File.Delete(Fakes.Paths.ComponentsUpdaterExePath);

            Assert.Equal(FileVersionInfo.GetVersionInfo(Fakes.VersionedExe).FileVersion, _updaterService.GetInstallVersionServiceUpdater());
            Assert.Null(_updaterService.GetInstallVersionComponentUpdater());
        }
    }
}
