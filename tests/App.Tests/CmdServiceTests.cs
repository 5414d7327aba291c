/*
 * Checks CmdService against the command log read by Fakes.TakeCmdLog: commands come through
 * unchanged, and install paths are quoted once. A second test puts a hanging script named cmd
 * first on PATH and checks that its process dies after Run returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
            // Empties earlier entries, so lines[0] below is this test's first command.
            Fakes.TakeCmdLog();

            cmdService.Run("Sc start X");
            cmdService.RunInstallService("\"/srv/a b/Service.exe\"");
            cmdService.RunUninstallService("/srv/a b/Service.exe");
            // The shell echoes it: more output than a pipe holds.
            var longCommand = "Sc start " + new string('x', 100000);
            cmdService.Run(longCommand);

            var lines = Fakes.TakeCmdLog();
            Assert.Equal("Sc start X", lines[0]);
            Assert.EndsWith("InstallUtil.exe \"/srv/a b/Service.exe\"", lines[1]);
            // The unquoted path comes out quoted, the same as the already quoted one above,
            // followed by /uninstall.
            Assert.EndsWith("InstallUtil.exe \"/srv/a b/Service.exe\" /uninstall", lines[2]);
            Assert.Equal(longCommand, lines[3]);
        }

        [Fact]
        public void AShellThatHangsIsKilledAfterTwoMinutes()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Because of exec, the sleep keeps the shell's PID, so cmd.pid names the hanging
            // process; the file lands in the working directory, where the test reads it.
            File.WriteAllText(Path.Combine(folder, "cmd"), "#!/bin/sh\necho $$ > cmd.pid\nexec sleep 600\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "cmd")).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                new CmdService(Fakes.Log).Run("Sc start X");
            }
            finally
            {
                // Restored in finally, so a throwing Run still leaves PATH as it was for later
                // tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            var pid = File.ReadAllText("cmd.pid").Trim();
            File.Delete("cmd.pid");
            // The process counts as killed once its /proc entry is gone within five seconds.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 5000));
            Directory.Delete(folder, true);
        }
    }
}
