/*
 * Builds InstallUtil command lines that install or uninstall a service assembly and passes them,
 * like any other command, to Run, which executes them in a hidden cmd shell. Exit codes and
 * timeouts are only logged; nothing is returned to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using App.Interfaces;
using Serilog;

namespace App.Services
{
    public class CmdService : ICmdService
    {
        private const string CmdUtilName = "cmd";
        private const string ExitCommand = "exit";

        private readonly ILogger _logger;
        private readonly string _installUtilPath;

        public CmdService(ILogger logger)
        {
            _logger = logger;
            // The InstallUtil path is fixed at construction by joining the machine's Windows
            // folder with the framework-relative path.
            _installUtilPath =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET/Framework/v4.0.30319/InstallUtil.exe");
        }

        /// <summary>
        /// Runs the command in a hidden cmd shell fed through stdin, then sends exit so the shell
        /// ends. Waits up to 120000 ms (2 min), then kills the shell.
        /// </summary>
        public void Run(string command)
        {
            using var process =
                Process.Start(new ProcessStartInfo
                {
                    FileName = CmdUtilName,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows),

                    UseShellExecute = false,

                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,

                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Hidden,

                    StandardOutputEncoding = Encoding.GetEncoding(866)
                });

            // The output is read as it comes, so the shell never blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            process.StandardInput.WriteLine(command);

            // Without this line cmd would keep waiting for more input on stdin, and every call
            // would end in the timeout.
            process.StandardInput.WriteLine(ExitCommand);

            if (!process.WaitForExit(120000))
            {
                // On timeout the shell is killed and the method returns early; the using
                // declaration still disposes the process.
                process.Kill();
                _logger.Warning("Cmd command timed out and was killed: {Command}.", command);
                return;
            }

            _logger.Information("Cmd command run: {Command} => {ExitCode}.", command, process.ExitCode);

            process.Close();
        }

        public void RunInstallService(string path)
        {
            var command = _installUtilPath + " " + QuotePath(path);

            Run(command);
        }

        public void RunUninstallService(string path)
        {
            var command = _installUtilPath + " " + QuotePath(path) + " /uninstall";

            Run(command);
        }

        private static string QuotePath(string path)
        {
            // Strips quotes at either end and adds one fresh pair, so C:\a b\x.dll and "C:\a
            // b\x.dll" both become "C:\a b\x.dll"; a null path becomes an empty quoted pair.
            return "\"" + path?.Trim('"') + "\"";
        }
    }
}
