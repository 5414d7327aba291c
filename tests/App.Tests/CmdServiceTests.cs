using App.Services;
using Xunit;

namespace App.Tests
{
    public class CmdServiceTests
    {
        [Fact]
        public void CommandsReachTheShellAndInstallPathsAreQuoted()
        {
            var cmdService = new CmdService(Fakes.Log);
            Fakes.TakeCmdLog();

            cmdService.Run("Sc start X");
            cmdService.RunInstallService("\"/srv/a b/Service.exe\"");
            cmdService.RunUninstallService("/srv/a b/Service.exe");

            var lines = Fakes.TakeCmdLog();
            Assert.Equal("Sc start X", lines[0]);
            Assert.EndsWith("InstallUtil.exe \"/srv/a b/Service.exe\"", lines[1]);
            Assert.EndsWith("InstallUtil.exe \"/srv/a b/Service.exe\" /uninstall", lines[2]);
        }
    }
}
