/*
 * Runs shell commands; install and uninstall go through InstallUtil for a service exe.
 */
namespace App.Interfaces
{
    public interface ICmdService
    {
        void Run(string command);

        void RunInstallService(string path);

        void RunUninstallService(string path);
    }
}
